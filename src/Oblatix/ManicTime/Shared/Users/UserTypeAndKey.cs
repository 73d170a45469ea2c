namespace Oblatix.ManicTime.Shared.Users
{
    public static class UserTypeAndKey
    {
        /// <summary>One text for a user's type and key (e.g. a lock key); the key is compared ignoring case.</summary>
        public static string Format(string userType, string userKey) => userType + ":" + userKey.ToLowerInvariant();
    }
}
