using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Gets or creates user based on user source details.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
            CancellationToken cancellationToken = default)
        {
            using var task = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync));

            using var _ = await _getOrCreateUserLock.LockAsync(
                UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            // Lookup the user by user type and user key pair
            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            ServerUser serverUser = users.SingleOrDefault();

            if (serverUser == null)
            {   // User not found!
                if (userSource.GetType() == typeof(ManicTimeUser))
                    throw new UserNotFoundException();

                // User doesn't exist, create a new one
                using var createUserTask = Profiler.Task("CreateUser");

                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                serverUser = ServerUser.CreateNew(
                    userSource.UserType,
                    userSource.UserKey,
                    userSource.Username ?? "",
                    userDetails?.Name ?? "",
                    userDetails?.Email,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null);

                // Check if license allows the creation of the new user and if not, mark the user archived
                if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                    serverUser = serverUser.Archive();

                serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

                return new GetOrCreateUserResult(serverUser, false);
            }
            else
            {
                // User already exists.
                // Check if local user's username should be updated.
                if (serverUser.Username != (userSource.Username ?? ""))
                    serverUser = await _userDatabase.SaveAsync(
                        serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey, null), cancellationToken).ConfigureAwait(false);

                return new GetOrCreateUserResult(serverUser, true);
            }
        }

        /// <summary>
        /// Gets or creates users based on user source details.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken = default)
        {
            using var task = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUsersAsync));
            var serverUsers = new List<ServerUser>();

            foreach (var userSource in userSources)
            {
                var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                serverUsers.Add(result.ServerUser);
            }
            return serverUsers.ToArray();
        }

        /// <summary>
        /// Locks a user account with the given user source.
        /// The resulting user won't be able to log in to any device anymore.
        /// </summary>
        public async Task<ServerUser> LockManicTimeUserAsync(IUserSource user, CancellationToken cancellationToken = default)
        {
            using var task = Profiler.Task(nameof(UserService) + "." + nameof(LockUserAsync));
            var manicTimeUser = (ManicTimeUser)user;

            if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var usersResult = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            var existingUser = usersResult.SingleOrDefault();

            if (existingUser == null)
                return null;

            var lockedUser = existingUser.Lock(CipherEngine.Encrypt(manicTimeUser.LockSecret));

            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a boolean that indicates if the number of the users is below the number allowed by the license.
        /// </summary>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            var licenseInfo = _licenseReader.GetLicense();

            // Get all users
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

            // Validate user count
            return users.Length < (licenseInfo?.Limits.MaxUsers ?? 1);
        }
    }
}
