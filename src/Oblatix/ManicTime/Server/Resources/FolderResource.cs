namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy (v1 API) tag folder.</summary>
public record FolderResource
{
    public string DisplayName { get; init; } = "";
    public string? Color { get; init; }
    public string? DisplayKey { get; init; }
}
