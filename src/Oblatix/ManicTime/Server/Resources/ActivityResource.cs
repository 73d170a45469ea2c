namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy (v1 API) activity; GroupId / GroupListId are legacy ids.</summary>
public record ActivityResource
{
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public string? TextData { get; init; }
    public string DisplayName { get; init; } = "";
    public string? GroupId { get; init; }
    public string? GroupListId { get; init; }
    public bool IsActive { get; init; }
}
