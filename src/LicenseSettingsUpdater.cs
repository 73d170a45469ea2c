/*
 * Stores a product key in the global client settings under the Licensing section, first checking
 * licensed keys against the license catalog, and registers the loader, updater and catalog with
 * Autofac.
 */
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseCatalog _licenseCatalog;

    public LicenseSettingsUpdater(GlobalAppSettings globalAppSettings, LicenseCatalog licenseCatalog)
    {
        _globalAppSettings = globalAppSettings;
        _licenseCatalog = licenseCatalog;
    }
    
    /// <summary>
    /// Only keys of kind Licensed are looked up; other kinds are written without any check. A
    /// failed lookup throws before the settings updater is opened, so nothing is written.
    /// </summary>
    public async Task UpdateLicenseAsync(ProductKey request, CancellationToken ct = default)
    {
        // Get data
        if (request.KeyType == KeyKind.Licensed)
        {
            var details = _licenseCatalog.LookupLicense(request.Prefix, request.Suffix);
            if (details == null)
            {
                throw new InvalidOperationException("Fetching latest version information failed.");
            }
        }

        var dto = new ClientSettingsLicensingDto
        {
            License = request.Format()
        };
        
        // CommitAsync runs inside the using block, so the change is committed before the updater
        // is disposed.
        using (var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(ct).ConfigureAwait(false))
        {
            var appSettings = globalAppSettingsUpdater.GetClientSettings();
            // The record is copied with only Global replaced: the existing global settings are
            // parsed, their Licensing section is set to the new DTO, and the result is serialized
            // back.
            globalAppSettingsUpdater.SetClientSettings(appSettings with {
                Global = new DynamicSettings(appSettings.Global).Update("Licensing", dto).Serialize()
            });
            await globalAppSettingsUpdater.CommitAsync(ct).ConfigureAwait(false);    
        }
    }
}

public class LicensingModule() : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Each type resolves to one shared instance per container.
        builder.RegisterType<LicenseLoader>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
        builder.RegisterType<LicenseCatalog>().SingleInstance();
    }
}

internal class LicenseTextProvider
{
    public string GetText()
    {
        return StringTable.Get(34815);
    }
}
