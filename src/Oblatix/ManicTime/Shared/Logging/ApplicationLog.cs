/*
 * Hands application messages to the shared FileLoggerWriter under category "Application"; while
 * Writer is null, every call is dropped.
 */
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>The application's log, written through the FileLoggerWriter that the start sets.</summary>
    public static class ApplicationLog
    {
        public static FileLoggerWriter? Writer { get; set; }

        public static void WriteInfo(string message) => Writer?.Write("INFO", "Application", message);

        /// <summary>
        /// Formats first, so a bad format throws even while Writer is null.
        /// </summary>
        public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

        public static void WriteInfo(ApplicationStopLogEntry entry) => WriteInfo(entry.ToString());

        public static void WriteError(Exception exception) => Writer?.Write("ERROR", "Application", exception.ToString());
    }
}
