/*
 * Reads and cleans up the leaves stored under the kind "Leaves". Listing a year's leaves joins
 * them to their users with one user query. Cleanup deletes the leaves of users missing from a
 * given id list.
 */
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using System.Globalization;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveService(DocumentStore store, IUserDatabase userDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        public const string Kind = "Leaves";

        /// <summary>The leaves touching the year, of every user or only of the signed-in user, each with its user.</summary>
        public async Task<LeaveWithUser[]> GetWithUserAsync(int year, bool allUsers, CancellationToken cancellationToken)
        {
            var userId = authorizationTokenAccessor.Token.UserId;
            // A leave touches the year when the year lies between its From and To years, so a
            // leave from December into January shows in both years.
            var leaves = (await store.GetAllAsync<Leave>(Kind, cancellationToken).ConfigureAwait(false))
                .Where(a => a.From.Year <= year && year <= a.To.Year && (allUsers || a.UserId == userId))
                .ToArray();
            // Users are fetched once for the distinct user ids, not once per leave.
            var users = await userDatabase.GetUsersAsync(cancellationToken, [.. leaves.Select(a => a.UserId).Distinct()]).ConfigureAwait(false);
            return [.. leaves.Select(a => new LeaveWithUser(a, users.FirstOrDefault(u => u.Id == a.UserId)))];
        }

        public async Task RemoveUserReferencesForDeletedUsersAsync(int[] existingUserIds, CancellationToken cancellationToken)
        {
            var leaves = await store.GetAllAsync<Leave>(Kind, cancellationToken).ConfigureAwait(false);
            // Leave ids are turned into strings with the invariant culture to form the store key.
            foreach (var leave in leaves.Where(a => !existingUserIds.Contains(a.UserId)))
                await store.DeleteAsync(Kind, leave.Id.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        }
    }
}
