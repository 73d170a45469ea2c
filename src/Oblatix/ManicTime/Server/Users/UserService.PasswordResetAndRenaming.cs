/*
 * Handles two password-reset paths and a cleanup of usernames that clash when case is ignored.
 * Both reset methods validate the input, load the single stored user matching the user type and
 * key, hash the new password, encrypt the new token and cookie secret, and save the updated user.
 * The secret-checked reset also requires the stored, encrypted reset secret to decrypt to the one
 * supplied. The rename pass groups every user by username, keeps one user per clashing group, and
 * gives each of the others an "_old" suffix.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            // All four values are required here, because the reset secret is checked against the
            // stored one before anything changes.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            // SingleOrDefault gives null when no user matches, but throws if the query returns
            // more than one.
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // A missing user or a user with no stored reset secret returns null, just like a
            // secret mismatch. The stored secret is decrypted and compared ordinally, so case
            // matters.
            if (serverUser?.PasswordResetSecret is null || CipherEngine.Decrypt(serverUser.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = CipherEngine.Encrypt(manicTimeUser.Token);
            var cookieSecret = CipherEngine.Encrypt(manicTimeUser.CookieSecret);

            var updatedUser = serverUser.ResetPassword(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unlike ResetPasswordAsync, this needs no reset secret: any existing user with a matching
    /// type and key gets new credentials.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            if (string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (serverUser == null)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = CipherEngine.Encrypt(manicTimeUser.Token);
            var cookieSecret = CipherEngine.Encrypt(manicTimeUser.CookieSecret);

            var updatedUser = serverUser.ResetPasswordHard(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            // Usernames are compared ignoring case, so "bob" and "Bob" fall in one group. Users
            // with null or empty names are skipped, and only groups with two or more users are
            // kept.
            var usernames = users
                .Where(x => !string.IsNullOrEmpty(x.Username))
                .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.ToArray())
                .Where(x => x.Value.Length > 1);

            foreach (var (username, usersToRename) in usernames)
            {
                // A Windows account is looked up only when the current settings use Windows
                // authentication. The settings snapshot is read again for each group.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(username) : null;
                // The user kept is the one whose WindowsUsername equals "Domain\Username" of the
                // found account, ignoring case. If there is no such user, or no account, the first
                // user in the group is kept.
                var activeUser = windowsUser is not null
                    ? usersToRename.SingleOrDefault(x => string.Equals($"{windowsUser.Domain}\\{windowsUser.Username}", x.WindowsUsername, StringComparison.OrdinalIgnoreCase)) ?? usersToRename[0]
                    : usersToRename[0]; // Fallback to the first user

                var i = 0;
                foreach (var user in usersToRename.Where(x => x.Equals(activeUser) == false))
                {
                    // With the group "bob", "Bob", "BOB" and "bob" kept, i is 0 and then 1, giving
                    // "Bob_old" and then "BOB_old1". Each new name keeps that user's own casing.
                    var newUsername = $"{user.Username}_old{(i == 0 ? "" : i.ToString())}";
                    await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                    i++;

                    // The message uses user.Username, which still holds the old name because
                    // Update's result was saved rather than assigned to user.
                    var message = $"User with id {user.UserId} renamed from {user.Username} to {newUsername}.";
                    ApplicationLog.WriteInfo(message);
                }
            }
        }
    }
}
