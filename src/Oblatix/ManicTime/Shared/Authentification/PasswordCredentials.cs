using Oblatix.ManicTime.Server.Security;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Shared.Authentification
{
    /// <summary>A password made ready to store (hash, salt, iterations) that can also tell whether it is the password stored for a user.</summary>
    public sealed class PasswordCredentials
    {
        private readonly string _password;

        internal PasswordCredentials(string password, byte[] hash, byte[] salt, int iterationCount)
        {
            _password = password;
            Hash = hash;
            Salt = salt;
            IterationCount = iterationCount;
        }

        public byte[] Hash { get; }
        public byte[] Salt { get; }
        public int IterationCount { get; }

        /// <summary>The credentials as the stored password text.</summary>
        public string Format() => PasswordHasher.Format(Hash, Salt, IterationCount)!;

        /// <summary>Whether the password is the one stored as this hash, salt and iteration count.</summary>
        public bool Matches(byte[]? storedHash, byte[]? storedSalt, int storedIterationCount) =>
            storedHash != null && storedSalt != null && storedIterationCount > 0
            && CryptographicOperations.FixedTimeEquals(PasswordHasher.Derive(_password, storedSalt, storedIterationCount), storedHash);
    }
}
