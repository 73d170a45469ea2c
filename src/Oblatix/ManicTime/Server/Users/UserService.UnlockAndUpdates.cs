/*
 * Unlocks a ManicTime-type user by checking a supplied lock secret against the stored encrypted
 * one, then saving a hashed password and encrypted token and cookie secret. It also refreshes
 * names from Active Directory one user at a time, and records a mail error on a ManicTime user
 * that still has a lock secret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> UnlockManicTimeUserAsync(IUserSource user, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task();
            // The cast throws InvalidCastException if the source is not a ManicTimeUser.
            var manicTimeUser = (ManicTimeUser)user;

            if (String.IsNullOrEmpty(manicTimeUser.LockSecret) == true || String.IsNullOrEmpty(manicTimeUser.Password) == true
                || String.IsNullOrEmpty(manicTimeUser.Token) == true || String.IsNullOrEmpty(manicTimeUser.CookieSecret) == true)
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if several users share this type and key, and gives null if
            // none does.
            var existing = users.SingleOrDefault();

            // A user with no stored lock secret is treated like a missing user, so the caller gets
            // null instead of an exception.
            if (existing == null || existing.LockSecret == null)
            {
                return null; //-- User not found
            }

            // The stored secret is encrypted, so it is decrypted and compared as an exact string
            // with the plain value supplied.
            if (CipherEngine.Decrypt(existing.LockSecret) != manicTimeUser.LockSecret)
            {
                return null; //-- Lock secret does not match
            }

            // Only the password hash and the encrypted token and cookie secret reach the database;
            // the saved record is returned.
            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = CipherEngine.Encrypt(manicTimeUser.Token);
            var cookieSecret = CipherEngine.Encrypt(manicTimeUser.CookieSecret);
            var unlocked = existing.Unlock(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(unlocked, cancellationToken).ConfigureAwait(false);
        }
        
        public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();
            foreach (var user in users)
            {
                // Each user goes in as a one-element collection, so users are updated in sequence.
                await UpdateUserDetailsFromActiveDirectoryAsync([user], cancellationToken).ConfigureAwait(false);
            }   
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            if (user == null)
            {
                throw new ArgumentException($"User with id {userId} could not be found.");
            }
            if (user.UserType != "ManicTime")
            {
                throw new InvalidOperationException("Invalid user type");
            }
            if(String.IsNullOrEmpty(user.LockSecret) == true)
            {
                throw new InvalidOperationException("Invalid user active status.");
            }
            // SetMailError returns the updated user, so the result must be reassigned before
            // saving.
            user = user.SetMailError(mailError);
            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
