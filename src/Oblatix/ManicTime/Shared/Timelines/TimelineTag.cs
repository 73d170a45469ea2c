namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A tag of a timeline; its id is unique within the timeline, its name identifies it across timelines.</summary>
public record TimelineTag(int Id, string Name, string? Color);
