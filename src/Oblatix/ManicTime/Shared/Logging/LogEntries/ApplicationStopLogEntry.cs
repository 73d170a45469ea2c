/*
 * Takes the UTC time when it is created and renders it as a stop message.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    public class ApplicationStopLogEntry
    {
        public DateTime StoppedAtUtc { get; } = DateTime.UtcNow;

        public override string ToString() => $"Application stopped at {StoppedAtUtc:u}.";
    }
}
