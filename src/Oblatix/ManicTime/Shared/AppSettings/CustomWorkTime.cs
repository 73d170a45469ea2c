namespace Oblatix.ManicTime.Shared.AppSettings
{
    public record CustomWorkTime(DynamicTimePeriod? DynamicTimePeriod);

    public record DynamicTimePeriod(int TimelineId);
}
