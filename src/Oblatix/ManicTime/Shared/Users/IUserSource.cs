namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>Where a user comes from (ManicTime account, local sign-in, Windows account, SAML token): its type and key identify the user.</summary>
    public interface IUserSource
    {
        string UserType { get; }
        string UserKey { get; }
        string? Username { get; }
        Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }
}
