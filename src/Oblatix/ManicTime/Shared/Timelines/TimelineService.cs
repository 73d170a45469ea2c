/*
 * Keeps timelines as documents of kind "Timelines" keyed by timeline key; deletes are logged with
 * their reason, and a sweep removes timelines of owners not listed.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The timelines in the server's store: kind "Timelines", id = timeline key.</summary>
public class TimelineService(DocumentStore store) : ITimelineService
{
    public const string Kind = "Timelines";

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        store.GetAsync<Timeline>(Kind, timelineKey, cancellationToken);

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
        store.GetAllAsync<Timeline>(Kind, cancellationToken);

    /// <summary>
    /// The document id is the timeline's own key.
    /// </summary>
    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken) =>
        store.SaveAsync(Kind, timeline.TimelineKey, timeline, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default)
    {
        await store.DeleteAsync(Kind, timelineKey, cancellationToken).ConfigureAwait(false);
        // Logged only after the delete succeeds; key "k1", reason "User deleted" and no deletedBy
        // give "Timeline k1 deleted (User deleted)."
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}){(deletedBy == null ? "" : " by " + deletedBy)}.");
    }

    public async Task RemoveUserDataForDeletedUsersAsync(int[] existingUserIds, CancellationToken cancellationToken)
    {
        // Loads every timeline, then deletes one by one; an empty id list deletes them all.
        foreach (var timeline in (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => !existingUserIds.Contains(t.OwnerId)))
            await DeleteTimelineAsync(timeline.TimelineKey, "User deleted", cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
