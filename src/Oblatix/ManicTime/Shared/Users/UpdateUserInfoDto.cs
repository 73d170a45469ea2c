namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>Sets a user's SAML subject, scopes and roles; a value left null keeps what the user has.</summary>
    public record UpdateUserInfoDto
    {
        public int UserId { get; init; }
        public string? SamlSubject { get; init; }
        public string[]? Scopes { get; init; }
        public string[]? Roles { get; init; }
    }
}
