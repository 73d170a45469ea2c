namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    /// <summary>The clients' global settings; without a "Licensing" setting (a fresh server) the server runs on the trial.</summary>
    public class ClientSettingsGlobalDto
    {
        public ClientSettingsLicensingDto? Licensing { get; init; } = new() { License = ProductKey.Empty.Format() };
    }
}
