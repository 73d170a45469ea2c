using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.SamlTokens
{
    /// <summary>A user signed in through SAML: the claims of its token. Such users are ManicTime users keyed by the lower-cased username.</summary>
    public class SamlAccessToken(string subject, string username, string? fullName = null, string? email = null, string[]? groups = null) : IUserSource
    {
        public string UserType => "ManicTime";
        public string UserKey => Username.ToLowerInvariant();
        public string Subject { get; } = subject;
        public string Username { get; } = username;
        public string? FullName { get; } = fullName;
        public string? Email { get; } = email;
        public string[]? Groups { get; } = groups;

        public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult<UserDetails?>(new UserDetails(FullName, Email));
    }
}
