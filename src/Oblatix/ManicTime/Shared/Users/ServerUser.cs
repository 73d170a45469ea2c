using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// A user of the server, stored in the kind "Users" (id = <see cref="Id"/>). Changed with <c>with</c> or with the mutators,
    /// each returning a new user. Where one thing has several names, one value is stored and the other names read it:
    /// <see cref="UserId"/> is <see cref="Id"/>; <see cref="Name"/> and <see cref="DisplayName"/> are <see cref="FullName"/>;
    /// <see cref="Password"/> is the stored hash, salt and iteration count in one string. Secrets (token, cookie, lock and reset
    /// secret) are stored encrypted by the callers.
    /// </summary>
    public record ServerUser
    {
        public int Id { get; init; }
        [JsonIgnore] public int UserId => Id;
        /// <summary>"ManicTime" or "Windows".</summary>
        public string UserType { get; init; } = "ManicTime";
        /// <summary>The user's key within its type: the lower-cased username of a ManicTime user, the SID of a Windows user.</summary>
        public string UserKey { get; init; } = "";
        public string Username { get; init; } = "";
        public string FullName { get; init; } = "";
        [JsonIgnore] public string Name => FullName;
        [JsonIgnore] public string DisplayName => FullName;
        public string Email { get; init; } = "";
        public string? MobileNumber { get; init; }
        public string? TelegramNumber { get; init; }
        public byte[]? PasswordHash { get; init; }
        public byte[]? PasswordSalt { get; init; }
        public int PasswordIterationCount { get; init; }

        /// <summary>The stored password (<see cref="PasswordHash"/>, <see cref="PasswordSalt"/>, <see cref="PasswordIterationCount"/>) as the string <see cref="PasswordHasher.HashPassword"/> makes; null = none.</summary>
        [JsonIgnore]
        public string? Password
        {
            get => PasswordHasher.Format(PasswordHash, PasswordSalt, PasswordIterationCount);
            init => (PasswordHash, PasswordSalt, PasswordIterationCount) = PasswordHasher.Parse(value);
        }

        /// <summary>A plain password to store: only its hash is kept (empty = leave the password as it is).</summary>
        [JsonIgnore]
        public string StoreRawPassword
        {
            init
            {
                if (!string.IsNullOrEmpty(value))
                    Password = PasswordHasher.Create(value).Format();
            }
        }

        public string? Token { get; init; }
        public string? CookieSecret { get; init; }
        /// <summary>Set while the user is locked (created or locked, waiting to be unlocked with this secret); null = active.</summary>
        public string? LockSecret { get; init; }
        public string? PasswordResetSecret { get; init; }
        public DateTime? PasswordResetDate { get; init; }
        public string? MailError { get; init; }
        public bool IsActive { get; init; } = true;
        /// <summary>Kept but not counted against the licence (created over the licence limit).</summary>
        public bool Archived { get; init; }
        public bool Deleted { get; init; }
        public string[] Scopes { get; init; } = [];
        public string[] Roles { get; init; } = [];
        public string? SamlSubject { get; init; }
        public string? WindowsSid { get; init; }
        /// <summary>DOMAIN\name of a Windows user.</summary>
        public string? WindowsUsername { get; init; }
        public bool IncludePublic { get; init; }
        public ApplicationAccess ApplicationAccess { get; init; }
        public AvalaraAccessLevel AvalaraAccessLevel { get; init; }
        public ProductivityScoresAccessLevel ProductivityScoresAccessLevel { get; init; }
        public DateTime CreatedAtUtc { get; init; }
        public DateTime? LastLoginUtc { get; init; }
        /// <summary>The user's team; the team's members are the users with its id here.</summary>
        public int? PrimaryTeamId { get; init; }
        /// <summary>The team of <see cref="PrimaryTeamId"/> when loaded with the user (not stored).</summary>
        [JsonIgnore] public Team? PrimaryTeam { get; init; }
        public UserSpecificSettings[] Settings { get; init; } = [];

        /// <param name="token">The encrypted lock secret: a user created with one is locked until unlocked with it.</param>
        public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
            string? email = null, string? password = null, string? mobileNumber = null, string? telegramNumber = null,
            string? token = null, ApplicationAccess applicationAccess = ApplicationAccess.None, string? windowsSid = null) => new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            FullName = displayName,
            Email = email ?? "",
            Password = password,
            MobileNumber = mobileNumber,
            TelegramNumber = telegramNumber,
            LockSecret = token,
            ApplicationAccess = applicationAccess,
            WindowsSid = windowsSid,
            CreatedAtUtc = DateTime.UtcNow
        };

        /// <param name="email">null keeps the e-mail.</param>
        public ServerUser Update(string username, string displayName, string userKey, string? email = null) =>
            this with { Username = username, FullName = displayName, UserKey = userKey, Email = email ?? Email };

        /// <summary>Ends a pending password reset (<see cref="ForgetPassword"/>) with the new password and device secrets.</summary>
        public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
            PasswordResetSecret == null
                ? throw new InvalidOperationException("No password reset is pending for user " + Username + ".")
                : ResetPasswordHard(passwordHash, token, cookieSecret);

        /// <summary>Sets the password and device secrets whether or not a reset is pending, ending any.</summary>
        public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) =>
            this with { Password = passwordHash, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };

        public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
            this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

        public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

        /// <summary>Locks the user with the (encrypted) secret: password and device secrets go, so it can sign in nowhere until unlocked.</summary>
        public ServerUser Lock(string lockSecret) =>
            this with { LockSecret = lockSecret, Password = null, Token = null, CookieSecret = null };

        public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
            this with { LockSecret = null, Password = passwordHash, Token = token, CookieSecret = cookieSecret, MailError = null, IsActive = true };

        public ServerUser Archive() => this with { Archived = true };

        public ServerUser Deactivate() => this with { IsActive = false };

        public ServerUser Delete() => this with { Deleted = true };

        /// <summary>Why the mail to the (locked) user could not be delivered.</summary>
        public ServerUser SetMailError(string mailError) => this with { MailError = mailError };
    }
}
