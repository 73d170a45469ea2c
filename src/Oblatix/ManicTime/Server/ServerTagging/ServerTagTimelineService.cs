using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// A user's server tag timeline is the user's timeline with the Tag schema that is kept on the server, i.e. has no
/// device; device tag timelines can be merged into it. With several, the one with the lowest key (ordinal) counts.
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines
            .Where(t => t.OwnerId == ownerId && t.DeviceName == null && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
            .OrderBy(t => t.TimelineKey, StringComparer.Ordinal)
            .FirstOrDefault();
    }
}
