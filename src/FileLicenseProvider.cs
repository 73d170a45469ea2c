using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>Gives licence parameters without stored key/IV bytes the AES key and IV derived from their payload and version.</summary>
internal static class FileLicenseProvider
{
    public static void PrepareStateKeys(EncryptedConfig config)
    {
        var secret = Encoding.UTF8.GetBytes(config.Version.ToString(CultureInfo.InvariantCulture) + (config.Payload ?? string.Empty));
        var hash = SHA384.HashData(secret);
        config.KeyBytes = hash[..32];
        config.IvBytes = hash[32..];
    }
}
