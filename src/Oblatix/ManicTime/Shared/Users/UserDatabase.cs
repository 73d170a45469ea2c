/*
 * Keeps the server's users as documents of one kind in the store, keyed by the user id as text.
 * Every read loads all users of the kind and filters them in memory; lookups by name, SID, group
 * or credentials go through FindAsync, which returns the first user not marked as deleted
 * (archived ones included) that matches. SaveAsync and ChangeAsync both take the write lock and
 * end in SaveUnlockedAsync, which checks that type and key are unique, gives new users an id and
 * stores them.
 */
using Oblatix.ManicTime.Shared.Security.LockedUsers;
using System.Globalization;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>The users in the <see cref="DocumentStore"/>, kind "Users", id = user id; writes go one at a time.</summary>
    public class UserDatabase(DocumentStore store, TeamDatabase teamDatabase, TimeProvider timeProvider) : IUserDatabase
    {
        public const string Kind = "Users";
        /// <summary>
        /// One permit, so only one SaveUnlockedAsync runs at a time; without it, two concurrent
        /// saves of the same type and key could both pass the uniqueness check.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        /// <summary>
        /// Filters in memory, so the cost grows with the number of stored users. Type and key are
        /// compared ignoring case; a null UserIds, UserType or UserKey does not filter. With
        /// UserDatabaseQuery.All, deleted users are dropped and archived ones are kept.
        /// </summary>
        public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
            (await AllAsync(cancellationToken).ConfigureAwait(false)).Where(u =>
                (query.IncludeMarkedAsDeleted || !u.Deleted)
                && (query.IncludeArchived || !u.Archived)
                && (query.UserIds == null || query.UserIds.Contains(u.Id))
                && (query.UserType == null || Same(u.UserType, query.UserType))
                && (query.UserKey == null || Same(u.UserKey, query.UserKey))).ToArray();

        /// <summary>
        /// The lock is released in finally, so a refused save does not block later writes.
        /// </summary>
        public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SaveUnlockedAsync(user, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

        /// <summary>
        /// Unlike GetAllUsersAsync, this also returns users marked as deleted; ids with no stored
        /// user are left out of the result.
        /// </summary>
        public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
            GetAsync(UserDatabaseQuery.All.WithUserIds(userIds) with { IncludeMarkedAsDeleted = true }, cancellationToken);

        /// <summary>
        /// Reads the document by id directly, so users marked as deleted are returned too.
        /// </summary>
        public async Task<ServerUser> GetUserByIdAsync(int userId, CancellationToken cancellationToken) =>
            await store.GetAsync<ServerUser>(Kind, Id(userId), cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"User with id {userId} could not be found.");

        /// <summary>
        /// Removes the document itself, whereas ServerUser.Delete only marks the user and still
        /// needs a save.
        /// </summary>
        public Task DeleteUserAsync(int userId, CancellationToken cancellationToken) => store.DeleteAsync(Kind, Id(userId), cancellationToken);

        public async Task<int[]> GetAllUserIdsAsync(CancellationToken cancellationToken) =>
            (await LiveAsync(cancellationToken).ConfigureAwait(false)).Select(u => u.Id).ToArray();

        /// <summary>
        /// The group name is compared with the username ignoring case.
        /// </summary>
        public Task<ServerUser?> GetUserByGroupNameAsync(string groupName, CancellationToken cancellationToken) =>
            FindAsync(u => Same(u.Username, groupName), cancellationToken);

        public Task<ServerUser?> GetUserByWindowsSidAsync(string sid, CancellationToken cancellationToken) =>
            FindAsync(u => u.WindowsSid != null && Same(u.WindowsSid, sid), cancellationToken);

        /// <summary>
        /// Returns whether the SID changed, using ordinal, case-sensitive string equality: stored
        /// "S-1-5-21-1" and new "s-1-5-21-1" counts as changed, and null to null does not.
        /// </summary>
        public async Task<bool> SetUserWindowsSettingsAsync(UpdateUserWindowsSettings settings, CancellationToken cancellationToken)
        {
            string? before = null;
            await ChangeAsync(settings.UserId, u =>
            {
                // ChangeAsync returns only the new user, so the old SID is captured inside the
                // change, which runs under the lock.
                before = u.WindowsSid;
                return u with { WindowsSid = settings.Sid };
            }, cancellationToken).ConfigureAwait(false);
            return before != settings.Sid;
        }

        public Task<ServerUser?> GetUserByUsernameAsync(string username, CancellationToken cancellationToken) =>
            FindAsync(u => Same(u.Username, username), cancellationToken);

        public async Task UpdateUsername(UpdateUsernameDto dto, CancellationToken cancellationToken)
        {
            // The user is looked up before the lock is taken; the change then reads it again by id
            // under the lock.
            var user = await GetUserByUsernameAsync(dto.OldUsername, cancellationToken).ConfigureAwait(false)
                ?? throw new NotFoundException($"User {dto.OldUsername} could not be found.");
            await ChangeAsync(user.Id, u => u with
            {
                Username = dto.NewUsername,
                UserKey = Same(u.UserType, "ManicTime") ? dto.NewUsername.ToLowerInvariant() : u.UserKey
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A user that is inactive, archived or holds a lock secret never matches, even with the
        /// right password.
        /// </summary>
        public Task<ServerUser?> GetUserByCredentialsAsync(GetUserByCredentialsDto dto, CancellationToken cancellationToken) =>
            FindAsync(u => Same(u.Username, dto.Username) && u.IsActive && !u.Archived && u.LockSecret == null
                && dto.Credentials.Matches(u.PasswordHash, u.PasswordSalt, u.PasswordIterationCount), cancellationToken);

        public Task UpdateLastLoginUtcAsync(UpdateUserLastLoginDto dto, CancellationToken cancellationToken) =>
            ChangeAsync(dto.UserId, u => u with { LastLoginUtc = dto.LastLoginAtUtc }, cancellationToken);

        /// <summary>
        /// Users are checked in store order, so the result is the first user whose name matches any
        /// of the groups, not the user of the first group.
        /// </summary>
        public Task<ServerUser?> GetUserMatchingMultipleGroupsAsync(IEnumerable<string> groups, CancellationToken cancellationToken) =>
            FindAsync(u => groups.Any(g => Same(u.Username, g)), cancellationToken);

        /// <summary>
        /// A null value keeps what the user has, while an empty array clears the scopes or roles.
        /// </summary>
        public Task UpdateUserInfoAsync(UpdateUserInfoDto dto, CancellationToken cancellationToken) =>
            ChangeAsync(dto.UserId, u => u with
            {
                SamlSubject = dto.SamlSubject ?? u.SamlSubject,
                Scopes = dto.Scopes ?? u.Scopes,
                Roles = dto.Roles ?? u.Roles
            }, cancellationToken);

        public Task UpdateFullNameAsync(UpdateUserFullNameDto dto, CancellationToken cancellationToken) =>
            ChangeAsync(dto.UserId, u => u with { FullName = dto.FullName }, cancellationToken);

        public Task UpdateEmailAsync(UpdateUserEmailDto dto, CancellationToken cancellationToken) =>
            ChangeAsync(dto.UserId, u => u with { Email = dto.Email }, cancellationToken);

        public async Task<CreateUserResult> CreateAsync(CreateUserDto dto, CancellationToken cancellationToken)
        {
            // An empty SID counts as none. With Sid "" and NameAndDomain "CORP\ann", the user
            // becomes a Windows user with key "corp\ann" and no WindowsSid.
            var sid = string.IsNullOrEmpty(dto.Sid) ? null : dto.Sid;
            var windows = sid != null || dto.NameAndDomain != null;
            // A user that clashes with a live user of the same type and key makes SaveAsync throw
            // OperationValidationException, so nothing is created.
            var user = await SaveAsync(new ServerUser
            {
                UserType = windows ? "Windows" : "ManicTime",
                UserKey = sid ?? (dto.NameAndDomain ?? dto.Username).ToLowerInvariant(),
                Username = dto.Username,
                FullName = dto.FullName,
                Email = dto.Email ?? "",
                PasswordHash = dto.Credentials?.Hash,
                PasswordSalt = dto.Credentials?.Salt,
                PasswordIterationCount = dto.Credentials?.IterationCount ?? 0,
                IsActive = dto.IsActive,
                Scopes = dto.Scopes,
                Roles = dto.Roles,
                IncludePublic = dto.IncludePublic,
                AvalaraAccessLevel = dto.AvalaraAccessLevel,
                ProductivityScoresAccessLevel = dto.ProductivityScoresAccessLevel,
                ApplicationAccess = dto.ApplicationAccess,
                WindowsSid = sid,
                WindowsUsername = dto.NameAndDomain,
                CreatedAtUtc = timeProvider.GetUtcNow().UtcDateTime
            }, cancellationToken).ConfigureAwait(false);
            // The id is the one SaveUnlockedAsync assigned from the store.
            return new CreateUserResult(user.Id, user.WindowsSid);
        }

        /// <summary>
        /// Existing settings whose names (compared ordinally) appear in the new list are dropped,
        /// the others are kept, and all new settings are appended after them.
        /// </summary>
        public Task CopySettingsAsync(List<UserSpecificSettings> settings, int userId, CancellationToken cancellationToken) =>
            ChangeAsync(userId, u => u with
            {
                Settings = [.. u.Settings.Where(s => !settings.Any(n => n.Name == s.Name)), .. settings]
            }, cancellationToken);

        /// <summary>
        /// Archived users count; users marked as deleted do not.
        /// </summary>
        public async Task<bool> ContainsSuperAdministratorRole(CancellationToken cancellationToken) =>
            (await LiveAsync(cancellationToken).ConfigureAwait(false)).Any(u => u.Roles.Contains(AuthorizationToken.AdministratorRole));

        public async Task<UserPermissions> UnlockUserAsync(UnlockUserDto dto, CancellationToken cancellationToken)
        {
            // Sets only IsActive and ApplicationAccess, and returns the scopes and roles as they
            // are stored after the change.
            var user = await ChangeByUsernameAsync(dto.Username, u => u with { IsActive = true, ApplicationAccess = dto.ApplicationAccess }, cancellationToken).ConfigureAwait(false);
            return new UserPermissions(user.Scopes, user.Roles);
        }

        public async Task<UserPermissions> LockUserAsync(LockUserDto dto, CancellationToken cancellationToken)
        {
            var user = await ChangeByUsernameAsync(dto.Username, u => u with { IsActive = false }, cancellationToken).ConfigureAwait(false);
            return new UserPermissions(user.Scopes, user.Roles);
        }

        public async Task SetPrimaryTeamAsync(SetPrimaryTeamDto dto, CancellationToken cancellationToken)
        {
            // A null team id clears the team without a lookup; the team check runs before the
            // write lock is taken.
            if (dto.PrimaryTeamId is { } teamId && await teamDatabase.GetTeamAsync(teamId, cancellationToken).ConfigureAwait(false) == null)
                throw new NotFoundException($"Team with id {teamId} could not be found.");
            await ChangeAsync(dto.UserId, u => u with { PrimaryTeamId = dto.PrimaryTeamId }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Includes users marked as deleted; the uniqueness check in SaveUnlockedAsync depends on
        /// that.
        /// </summary>
        private Task<ServerUser[]> AllAsync(CancellationToken cancellationToken) => store.GetAllAsync<ServerUser>(Kind, cancellationToken);

        private Task<ServerUser[]> LiveAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

        private async Task<ServerUser?> FindAsync(Func<ServerUser, bool> predicate, CancellationToken cancellationToken) =>
            (await LiveAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(predicate);

        private async Task<ServerUser> ChangeByUsernameAsync(string? username, Func<ServerUser, ServerUser> change, CancellationToken cancellationToken)
        {
            // A null username is looked up as "".
            var user = await GetUserByUsernameAsync(username ?? "", cancellationToken).ConfigureAwait(false)
                ?? throw new NotFoundException($"User {username} could not be found.");
            return await ChangeAsync(user.Id, change, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Reads, changes and stores the user under the write lock, so that concurrent changes all land.</summary>
        private async Task<ServerUser> ChangeAsync(int userId, Func<ServerUser, ServerUser> change, CancellationToken cancellationToken)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var user = await GetUserByIdAsync(userId, cancellationToken).ConfigureAwait(false);
                // The change is applied to the user read under the lock, so it sees every earlier
                // write.
                return await SaveUnlockedAsync(change(user), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task<ServerUser> SaveUnlockedAsync(ServerUser user, CancellationToken cancellationToken)
        {
            var all = await AllAsync(cancellationToken).ConfigureAwait(false);
            if (!user.Deleted && all.Any(u => u.Id != user.Id && !u.Deleted && Same(u.UserType, user.UserType) && Same(u.UserKey, user.UserKey)))
                throw new OperationValidationException($"A {user.UserType} user {user.UserKey} already exists.");
            // Id 0 marks a new user, which takes the store's next id for the kind.
            if (user.Id == 0)
                user = user with { Id = await store.NextIdAsync(Kind, cancellationToken).ConfigureAwait(false) };
            await store.SaveAsync(Kind, Id(user.Id), user, cancellationToken).ConfigureAwait(false);
            return user;
        }

        /// <summary>
        /// Invariant culture keeps document ids the same under any current culture.
        /// </summary>
        private static string Id(int userId) => userId.ToString(CultureInfo.InvariantCulture);

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
