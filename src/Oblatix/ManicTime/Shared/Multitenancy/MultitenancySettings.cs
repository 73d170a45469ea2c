/*
 * Reads both switches on every access: IsEnabled from a fresh settings snapshot, renaming straight
 * from configuration, where a missing key reads as false.
 */
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy
{
    /// <summary>From the settings "Multitenancy:Enabled" and "Multitenancy:WindowsDomainAccountRenaming".</summary>
    public class MultitenancySettings(GlobalAppSettings settings) : IMultitenancySettings
    {
        public bool IsEnabled => settings.GetSnapshot().MultitenancyEnabled();

        public bool IsWindowsDomainAccountRenamingEnabled => settings.Configuration.GetValue<bool>("Multitenancy:WindowsDomainAccountRenaming");
    }
}
