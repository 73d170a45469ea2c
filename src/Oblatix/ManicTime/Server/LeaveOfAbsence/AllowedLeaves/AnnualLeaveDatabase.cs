using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves
{
    /// <summary>The leave days each user is allowed per year, in the kind "AnnualLeaves".</summary>
    public class AnnualLeaveDatabase(DocumentStore store)
    {
        public const string Kind = "AnnualLeaves";

        /// <summary>Removes the allowances of users not among the existing ones.</summary>
        public async Task RemoveUserReferencesAsync(int[] existingUserIds, CancellationToken cancellationToken)
        {
            foreach (var leave in await store.GetAllAsync<AnnualLeave>(Kind, cancellationToken).ConfigureAwait(false))
            {
                if (!existingUserIds.Contains(leave.UserId))
                    await store.DeleteAsync(Kind, leave.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The leave days a user is allowed in a year (stored with its <see cref="Id"/>).</summary>
    public record AnnualLeave(string Id, int UserId, int Year, decimal Days);
}
