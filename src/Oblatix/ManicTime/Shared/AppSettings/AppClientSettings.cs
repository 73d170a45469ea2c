namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>Settings handed to the clients; Global is their JSON document.</summary>
    public record AppClientSettings
    {
        public string? Global { get; init; }
    }
}
