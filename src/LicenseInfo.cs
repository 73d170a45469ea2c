/// <summary>The server's licence: its key and what the catalog read from it, or the trial.</summary>
internal class LicenseInfo(ProductKey key, LicenseDetails value)
{
    /// <summary>Seats of the trial: a fresh server may have 3 active users before new ones are archived.</summary>
    public const int TrialSeatCount = 3;

    public static LicenseInfo OpenSource { get; } = new(ProductKey.Empty, new LicenseDetails(true, null, TrialSeatCount, "Trial"));

    public ProductKey Key { get; } = key;

    public LicenseDetails Value { get; } = value;

    public LicenseLimits Limits => new(Value.SeatCount);

    // LicenseDetails carries no feature list: the trial and every licence the catalog accepts grant both the timelines
    // and the productivity scores.
    public bool IsEnabledToAccessProductivityScores => true;

    public bool IsManicTimeEnabled => true;
}

/// <summary>What a licence allows; a missing seat count leaves the callers' default.</summary>
internal record LicenseLimits(int? MaxUsers);
