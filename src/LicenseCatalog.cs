using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Checks licence names and keys against the product's licence parameters, embedded in this assembly (LicenseParameters.xml):
/// an EncryptedConfig holding only an RSA public key and the AES key/IV of the payload. A key's text, encoded per the
/// parameters' Protection, is the payload followed by an RSA signature (SHA1) of licence name + payload; the payload is the
/// encrypted licence properties (IsTrial, ExpiryDate yyyy-MM-dd, SeatCount, Edition).
/// </summary>
internal class LicenseCatalog
{
    private const string ParametersResource = "LicenseParameters.xml";

    private readonly EncryptedConfig _parameters = LoadParameters();
    private readonly Lock _lock = new();

    /// <summary>The licence details of a name and key, or null when the key is malformed, not signed for the name or unreadable.</summary>
    public LicenseDetails? LookupLicense(string? licenseName, string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseName) || string.IsNullOrWhiteSpace(licenseKey))
            return null;

        byte[] bytes;
        try
        {
            bytes = SecurityHelpers.DecodeBytes(licenseKey, _parameters.Protection);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }

        lock (_lock)
        {
            var signatureLength = _parameters.Provider.KeySize / 8;
            if (bytes.Length <= signatureLength)
                return null;

            var payload = bytes[..^signatureLength];
            byte[] signed = [.. Encoding.UTF8.GetBytes(licenseName), .. payload];
            return Verify(signed, bytes[^signatureLength..]) ? ReadPayload(payload) : null;
        }
    }

    private bool Verify(byte[] signed, byte[] signature)
    {
        try
        {
            return SecurityHelpers.VerifySignature(_parameters.Provider, signed, signature);
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            throw new SHA1EncryptionNotSupportedException("This platform refuses SHA1 signatures.", e);
        }
    }

    private LicenseDetails? ReadPayload(byte[] payload)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = _parameters.KeyBytes;
            aes.IV = _parameters.IvBytes;
            Hashtable properties = SecurityHelpers.DeserializeEncrypted(aes, payload);
            return new LicenseDetails(
                bool.Parse((string)properties["IsTrial"]!),
                properties["ExpiryDate"] is string expiry ? DateOnly.ParseExact(expiry, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                properties["SeatCount"] is string seats ? int.Parse(seats, CultureInfo.InvariantCulture) : null,
                properties["Edition"] as string ?? string.Empty);
        }
        catch (Exception e) when (e is CryptographicException or XmlException or FormatException or ArgumentException or InvalidCastException)
        {
            return null;
        }
    }

    private static EncryptedConfig LoadParameters()
    {
        using var stream = typeof(LicenseCatalog).Assembly.GetManifestResourceStream(ParametersResource)
            ?? throw new InvalidOperationException("The licence parameters are missing from the assembly.");
        using var reader = new StreamReader(stream);
        var parameters = new EncryptedConfig();
        parameters.LoadXml(reader.ReadToEnd());
        return parameters;
    }
}
