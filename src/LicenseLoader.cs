/*
 * Resolves the license for the global scope. It reads the global client settings, parses their
 * license key with ProductKey.Parse and returns the open-source license for open-source keys. For
 * any other key it looks up the trimmed prefix and suffix in the license catalog. It returns null
 * when parsing or the lookup fails.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseLoader(GlobalAppSettings globalAppSettings, LicenseCatalog licenseCatalog)
{
    public LicenseInfo? GetLicense()
    {
        var settings = globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        
        var licensing = settings?.Licensing;
        DeploymentFileHelper.EnsureNotNull(licensing);

        var licenseKeyDetails = ProductKey.Parse(licensing?.License);
        if (licenseKeyDetails == null)
        {
            return null;
        }

        // Open-source keys skip the catalog lookup.
        if (licenseKeyDetails.KeyType == KeyKind.OpenSource)
        {
            return LicenseInfo.OpenSource;
        }

        var licenseInfoFileDetails = licenseCatalog.LookupLicense(licenseKeyDetails.Prefix, licenseKeyDetails.Suffix);
        return licenseInfoFileDetails != null
            ? new LicenseInfo(licenseKeyDetails, licenseInfoFileDetails)
            : null;
    }
}
