using Oblatix.ManicTime.Shared.Authentification;

namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>A user to create: a Windows user when <see cref="Sid"/> or <see cref="NameAndDomain"/> is given, else a ManicTime user.</summary>
    public record CreateUserDto
    {
        public string Username { get; init; } = "";
        public string? Sid { get; init; }
        public string? NameAndDomain { get; init; }
        public string FullName { get; init; } = "";
        public string? Email { get; init; }
        public PasswordCredentials? Credentials { get; init; }
        public bool IsActive { get; init; }
        public string[] Scopes { get; init; } = [];
        public string[] Roles { get; init; } = [];
        public bool IncludePublic { get; init; }
        public AvalaraAccessLevel AvalaraAccessLevel { get; init; }
        public ProductivityScoresAccessLevel ProductivityScoresAccessLevel { get; init; }
        public ApplicationAccess ApplicationAccess { get; init; }
    }
}
