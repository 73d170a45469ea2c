namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    /// <summary>The "Licensing" client setting: the licence key as ProductKey.Format() writes it.</summary>
    public class ClientSettingsLicensingDto
    {
        public string? License { get; init; }
    }
}
