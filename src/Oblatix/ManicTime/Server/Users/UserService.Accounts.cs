/*
 * Account operations on server users: changing a user's email, checking whether an operation is
 * permitted, creating ManicTime users and deactivating users. Each operation loads or builds a
 * ServerUser, derives a new value through its methods (Update, Archive, Deactivate) and persists
 * it with _userDatabase.SaveAsync. The license check IsUserCountBelowLicenseLimitAsync feeds both
 * the permission decision and whether a new user starts archived.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(ChangeUserEmailAsync)))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId),
                    cancellationToken).ConfigureAwait(false);
                
                // SingleOrDefault throws if the id query matches more than one user.
                var user = users.SingleOrDefault();
                if (user == null)
                    throw new NotFoundException("User with id " + userId + " could not be found.");

                // For "ManicTime" users the new email is passed in both the first and third Update
                // arguments with null as the fourth; for "Windows" users only the fourth argument
                // changes.
                user = user.UserType switch
                {
                    "ManicTime"=> user.Update(email, user.Name, email, null),
                    "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
                    _ => throw new UserNotFoundException()
                };
                
                // When a password is present, ResetPasswordHard keeps it and gets two freshly
                // generated tokens, each encrypted.
                if (user.Password != null)
                    user = user.ResetPasswordHard(user.Password, CipherEngine.Encrypt(_tokenGenerator.Generate()), CipherEngine.Encrypt(_tokenGenerator.Generate()));
                
                // Saved with CancellationToken.None, so the caller's token cannot cancel the save.
                await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
                _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
            }
        }
        
        public async Task<bool> HasPermissionAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            // Permission depends on authentication type, the acting user's id and whether the
            // license still has room, so the same operation can be allowed for one caller and
            // denied for another.
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

            var licenseAvailable = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var allowedOperations = new UsersAllowedOperationsBuilder(
                    new UserAllowedOperationsBuilder(
                        authenticationType, currentUserId, licenseAvailable))
                .GetAllowedOperations(user);

            return allowedOperations.Contains(serverUserOperation);
        }

        public async Task<ServerUser?> CreateManicTimeUserAsync(IUserSource manicTimeUserSource, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task(nameof(UserService) + "." + nameof(CreateUserAsync));
            // The cast throws InvalidCastException for any source that is not a ManicTimeUser.
            var manicTimeUser = (ManicTimeUser)manicTimeUserSource;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Username) || !manicTimeUser.ValidateEmail())
                throw new ArgumentException("CreateUser arguments are invalid or missing.");

            // The lock secret is stored only in encrypted form, as the token; password and email
            // stay null.
            var encryptedLockSecret = CipherEngine.Encrypt(manicTimeUser.LockSecret);
            var licenseAvailable = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var user = ServerUser.CreateNew("ManicTime", manicTimeUser.UserKey, manicTimeUser.Username, manicTimeUser.DisplayName,
                password: null, email: null, mobileNumber: null, telegramNumber: null, token: encryptedLockSecret);

            // Automatically create the user as archived if user can't be activated.
            if (!licenseAvailable)
                user = user.Archive();

            return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<ServerUser?> DeactivateUserAsync(
            ServerUser serverUser, CancellationToken cancellationToken)
        {
            // Matches on user type and key rather than id; duplicates make SingleOrDefault throw,
            // and no match returns null.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            if (user == null)
                return null;

            var deactivatedUser = user.Deactivate();
            deactivatedUser = await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
            return deactivatedUser;
        }
    }
}
