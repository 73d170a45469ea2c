namespace Oblatix.ManicTime.Shared.Users
{
    public interface IUserService
    {
        /// <summary>Starts a password reset of the (unlocked) ManicTime user with its reset secret and date; null when there is no such user.</summary>
        Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

        /// <summary>Per user id, the operations the current user may apply to change that user.</summary>
        Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOperationsToMutateAsync(int currentUserId, CancellationToken cancellationToken, params IEnumerable<ServerUser> users);

        /// <summary>The user of the source: by password (LocalUser), SID or group (WindowsAdUser), groups or username (SamlAccessToken), else by type and key; null when none.</summary>
        Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken);
    }
}
