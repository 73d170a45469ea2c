/*
 * Handles three user-service operations: storing a password-reset request, working out which
 * operations are allowed on given users, and finding one user by type and key. The reset and
 * lookup paths query the user database with a type-and-key filter and take the single match. No
 * match gives null, and several matches make SingleOrDefault throw.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <inheritdoc />
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // The reset secret and its date must both be present, and an empty secret counts
                // as missing.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) == true
                    || manicTimeUser.PasswordResetDate == null)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

                var userToChange = serverUsers.SingleOrDefault();
                // Returns null without saving when no user matches or the user has a non-empty
                // lock secret.
                if (userToChange == null || string.IsNullOrEmpty(userToChange.LockSecret) == false)
                {
                    return null;
                }

                // The reset secret is encrypted before it is stored, and the saved user becomes
                // the result.
                var changedUser = userToChange.ForgetPassword(CipherEngine.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
                return await _userDatabase.SaveAsync(changedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOperationsToMutateAsync(int currentUserId, CancellationToken cancellationToken, params IEnumerable<ServerUser> users)
        {
            // The license check and the authentication type are read once and then used for every
            // user passed in.
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
            // The result is keyed by UserId, so two users with the same id make ToDictionary
            // throw.
            return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetOperationsToMutateThisUserOnly);
        }

        /// <inheritdoc />
        public async Task<ServerUser> GetByUserTypeAndKeyAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetAsync"))
            {
                var usersQuery = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var users = await _userDatabase.GetAsync(usersQuery, cancellationToken).ConfigureAwait(false);
                return users.SingleOrDefault();
            }
        }
    }
}
