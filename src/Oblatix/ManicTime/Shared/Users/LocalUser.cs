/*
 * Supplies a username-and-password sign-in as a user source. The type is always "ManicTime" and
 * the key is the lower-cased username, so "Ann" and "ann" give the same key.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>A ManicTime user signing in (or created) with username and password.</summary>
    public class LocalUser(string username, string password, string fullName = "", string email = "", bool includePublic = false) : IUserSource
    {
        public string UserType => "ManicTime";
        public string UserKey => Username.ToLowerInvariant();
        public string Username { get; } = username;
        public string Password { get; } = password;
        public string FullName { get; } = fullName;
        public string Email { get; } = email;
        public bool IncludePublic { get; } = includePublic;

        /// <summary>
        /// Completes at once and ignores timeout and cancellation. An empty full name or e-mail
        /// stays an empty string.
        /// </summary>
        public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult<UserDetails?>(new UserDetails(FullName, Email));
    }
}
