/*
 * Turns a license key into the Base64 text of the MD5 digest of its UTF-8 bytes, which is 24
 * characters long.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    public static string GenerateHash(string licenseKey)
    {
        byte[] licenseKeyBytes = MD5.HashData(Encoding.UTF8.GetBytes(licenseKey));
        
        return Convert.ToBase64String(licenseKeyBytes);
    }
}
