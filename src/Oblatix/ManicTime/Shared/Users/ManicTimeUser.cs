using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>A ManicTime account (username = e-mail address) with the secrets of its life cycle: lock, password reset, device token and cookie.</summary>
    public class ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) : IUserSource
    {
        public string UserType => "ManicTime";
        public string UserKey => Username.ToLowerInvariant();
        public string Username { get; } = username;
        public string DisplayName { get; } = displayName ?? "";
        public string? Password { get; } = password;
        public string? Token { get; } = token;
        public string? CookieSecret { get; } = cookieSecret;
        public string? LockSecret { get; } = lockSecret;
        public string? PasswordResetSecret { get; } = passwordResetSecret;
        /// <summary>When the password reset was asked for.</summary>
        public DateTime? PasswordResetDate { get; init; }

        public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

        public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult<UserDetails?>(new UserDetails(DisplayName, ValidateEmail() ? Username : null));
    }
}
