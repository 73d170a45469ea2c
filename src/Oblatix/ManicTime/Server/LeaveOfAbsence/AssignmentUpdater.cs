using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    /// <summary>Changes the assignments (kind "Assignments"): what applies to a set of users, e.g. a leave policy.</summary>
    public class AssignmentUpdater(DocumentStore store, IUserDatabase userDatabase)
    {
        public const string Kind = "Assignments";

        /// <summary>Takes users that no longer exist out of every assignment's affected users.</summary>
        public async Task RemoveDeletedUsersFromAffectedUsersAsync(CancellationToken cancellationToken)
        {
            var existingUserIds = await userDatabase.GetAllUserIdsAsync(cancellationToken).ConfigureAwait(false);
            foreach (var assignment in await store.GetAllAsync<Assignment>(Kind, cancellationToken).ConfigureAwait(false))
            {
                var affectedUserIds = assignment.AffectedUserIds.Where(existingUserIds.Contains).ToArray();
                if (affectedUserIds.Length != assignment.AffectedUserIds.Length)
                    await store.SaveAsync(Kind, assignment.Id, assignment with { AffectedUserIds = affectedUserIds }, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Something assigned to users (stored with its <see cref="Id"/>).</summary>
    public record Assignment(string Id, string Name, int[] AffectedUserIds);
}
