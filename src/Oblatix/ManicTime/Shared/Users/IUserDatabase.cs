using Oblatix.ManicTime.Shared.Security.LockedUsers;

namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// The users of the server, in two styles: whole users (<see cref="GetAsync"/> by query, <see cref="SaveAsync"/>) and
    /// targeted commands. Lookups by name, SID, group or credentials skip users marked as deleted.
    /// </summary>
    public interface IUserDatabase
    {
        Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
        /// <summary>Stores the user (a new id when <see cref="ServerUser.Id"/> is 0) and returns it as stored; a second live user of the same type and key is refused.</summary>
        Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
        Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
        Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
        /// <summary>The user with the id (also when marked as deleted); <see cref="NotFoundException"/> when there is none.</summary>
        Task<ServerUser> GetUserByIdAsync(int userId, CancellationToken cancellationToken);
        /// <summary>Removes the user's row for good.</summary>
        Task DeleteUserAsync(int userId, CancellationToken cancellationToken);
        /// <summary>The ids of the users not marked as deleted.</summary>
        Task<int[]> GetAllUserIdsAsync(CancellationToken cancellationToken);
        /// <summary>The account standing for a group: the user named like the group.</summary>
        Task<ServerUser?> GetUserByGroupNameAsync(string groupName, CancellationToken cancellationToken);
        Task<ServerUser?> GetUserByWindowsSidAsync(string sid, CancellationToken cancellationToken);
        /// <summary>Attaches the Windows SID to the user; true when it changed.</summary>
        Task<bool> SetUserWindowsSettingsAsync(UpdateUserWindowsSettings settings, CancellationToken cancellationToken);
        Task<ServerUser?> GetUserByUsernameAsync(string username, CancellationToken cancellationToken);
        Task UpdateUsername(UpdateUsernameDto dto, CancellationToken cancellationToken);
        /// <summary>The active, unlocked user with the username whose stored password is the one of the credentials.</summary>
        Task<ServerUser?> GetUserByCredentialsAsync(GetUserByCredentialsDto dto, CancellationToken cancellationToken);
        Task UpdateLastLoginUtcAsync(UpdateUserLastLoginDto dto, CancellationToken cancellationToken);
        /// <summary>The first group account (see <see cref="GetUserByGroupNameAsync"/>) of one of the groups.</summary>
        Task<ServerUser?> GetUserMatchingMultipleGroupsAsync(IEnumerable<string> groups, CancellationToken cancellationToken);
        Task UpdateUserInfoAsync(UpdateUserInfoDto dto, CancellationToken cancellationToken);
        Task UpdateFullNameAsync(UpdateUserFullNameDto dto, CancellationToken cancellationToken);
        Task UpdateEmailAsync(UpdateUserEmailDto dto, CancellationToken cancellationToken);
        Task<CreateUserResult> CreateAsync(CreateUserDto dto, CancellationToken cancellationToken);
        /// <summary>Gives the user these settings, replacing those of the same names.</summary>
        Task CopySettingsAsync(List<UserSpecificSettings> settings, int userId, CancellationToken cancellationToken);
        /// <summary>Whether a live user has the administrator role.</summary>
        Task<bool> ContainsSuperAdministratorRole(CancellationToken cancellationToken);
        Task<UserPermissions> UnlockUserAsync(UnlockUserDto dto, CancellationToken cancellationToken);
        Task<UserPermissions> LockUserAsync(LockUserDto dto, CancellationToken cancellationToken);
        /// <summary>Sets the user's team; <see cref="NotFoundException"/> for a team that does not exist.</summary>
        Task SetPrimaryTeamAsync(SetPrimaryTeamDto dto, CancellationToken cancellationToken);
    }
}
