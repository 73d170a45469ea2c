namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>The schemas of the ManicTime timelines the server knows by name.</summary>
public static class ChangeLogSchemas
{
    public static TimelineSchema Application { get; } = new(new("ManicTime/Applications"));

    public static TimelineSchema Document { get; } = new(new("ManicTime/Documents"));

    public static TimelineSchema ComputerUsage { get; } = new(new("ManicTime/ComputerUsage"));

    public static TimelineSchema Tag { get; } = new(new("ManicTime/Tags"));
}
