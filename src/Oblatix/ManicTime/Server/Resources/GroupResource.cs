namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy (v1 API) group, i.e. a tag; FolderId is the legacy id of its folder.</summary>
public record GroupResource
{
    public string? TextData { get; init; }
    public string DisplayName { get; init; } = "";
    public string? Color { get; init; }
    public bool SkipColor { get; init; }
    public string? Icon16 { get; init; }
    public string? Icon32 { get; init; }
    public string? FolderId { get; init; }
    public string? DisplayKey { get; init; }
}
