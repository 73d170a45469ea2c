using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline as the server keeps it (kind "Timelines", id = TimelineKey): its owner, schema, the device it comes
/// from (null for a timeline kept on the server itself) and its tags and tag combinations.
/// </summary>
public record Timeline
{
    public required string TimelineKey { get; init; }

    public int OwnerId { get; init; }

    /// <summary>The owner: the same value as <see cref="OwnerId"/>.</summary>
    [JsonIgnore]
    public int UserId => OwnerId;

    public required TimelineSchema Schema { get; init; }

    public string? DeviceName { get; init; }

    public TimelineTag[] Tags { get; init; } = [];

    public TimelineTagCombination[] TagCombinations { get; init; } = [];

    /// <summary>The device's name; for a timeline without device, <paramref name="noDeviceName"/> or "Server".</summary>
    public string GetDeviceDisplayName(string? noDeviceName) => DeviceName ?? noDeviceName ?? "Server";

    /// <summary>The names of the combination's tags, distinct and sorted (ordinal): the combination's identity across timelines.</summary>
    public string[] GetTagNames(TimelineTagCombination combination) =>
        [.. combination.TagIds.Select(id => Tags.FirstOrDefault(t => t.Id == id)?.Name).OfType<string>().Distinct().Order(StringComparer.Ordinal)];
}
