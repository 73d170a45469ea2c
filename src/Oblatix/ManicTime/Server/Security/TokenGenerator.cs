/*
 * Tokens are 43 characters: Base64 of 32 random bytes is 44, ending in one '=' that is trimmed.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security
{
    public class TokenGenerator
    {
        /// <summary>A random URL-safe token of 32 bytes.</summary>
        public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
