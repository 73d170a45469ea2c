namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    /// <summary>Deletes the timeline, logging the reason and who deleted it (when given).</summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default);

    /// <summary>Deletes the timelines whose owner is not one of <paramref name="existingUserIds"/>.</summary>
    Task RemoveUserDataForDeletedUsersAsync(int[] existingUserIds, CancellationToken cancellationToken);
}
