/*
 * Runs two maintenance passes over the user database, each inside a profiler scope: one walks
 * users flagged Deleted, and the other saves back users whose stale password reset is cleared.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
            {
                // IncludeMarkedAsDeleted widens the query so users flagged Deleted appear in the
                // result for the filter below.
                var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);

                foreach (var user in allUsers.Where(a => a.Deleted))
                {
                    await RemoveAllDeletedUserReferencesAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

                var usersWithExpiredPasswordReset = allUsers.Where(a =>
                {
                    // A secret with no reset date counts as expired; otherwise it expires after
                    // more than one day, so 30 hours gives TotalDays 1.25 and is cleared, while
                    // exactly 24 hours gives 1 and is kept.
                    if (a.PasswordResetSecret != null)
                    {
                        if (a.PasswordResetDate.HasValue)
                        {
                            var utcTimestamp = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);

                            var timeSpan = utcTimestamp.Subtract(a.PasswordResetDate.Value);

                            return timeSpan.TotalDays > 1;
                        }

                        return true;
                    }

                    return false;
                });

                // The Where is lazy, so the filter and its clock reads run as this loop
                // enumerates.
                foreach (var user in usersWithExpiredPasswordReset)
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
