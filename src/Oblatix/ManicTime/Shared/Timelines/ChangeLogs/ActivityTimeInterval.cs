namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>An activity's time; valid when it does not end before it starts.</summary>
public sealed record ActivityTimeInterval(DateTime StartTime, DateTime EndTime)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTime startTime, DateTime endTime) =>
        endTime < startTime ? null : new ActivityTimeInterval(startTime, endTime);

    /// <summary>The activity's "timeInterval" field.</summary>
    public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
