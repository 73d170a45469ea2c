namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy (v1 API) group list, i.e. a tag combination, by the legacy ids of its groups.</summary>
public record GroupListResource
{
    public string? Color { get; init; }
    public string[] GroupIds { get; init; } = [];
}
