namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A combination of tags of the same timeline (by tag id), with its own color.</summary>
public record TimelineTagCombination(int Id, int[] TagIds, string? Color);
