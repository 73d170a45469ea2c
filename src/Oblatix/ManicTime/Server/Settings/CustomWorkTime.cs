/*
 * Custom work time settings, each with an optional timeline-based dynamic period.
 */
namespace Oblatix.ManicTime.Server.Settings
{
    public record CustomWorkTime(DynamicTimePeriod? DynamicTimePeriod);

    public record DynamicTimePeriod(int TimelineId);
}
