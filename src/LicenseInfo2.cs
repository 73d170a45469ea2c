/// <summary>
/// Carries a license key, seat quantity and name as read-only values for System.ComponentModel
/// licensing; Dispose releases nothing.
/// </summary>
internal class LicenseInfo2 : System.ComponentModel.License
{
    public LicenseInfo2(string licenseKey, int quantity, string licenseName)
    {
        LicenseKey = licenseKey;
        Quantity = quantity;
        LicenseName = licenseName;
    }

    public override string LicenseKey { get; }
    public string LicenseName { get; }
    public int Quantity { get; }

    public override void Dispose()
    {
    }
}
