/*
 * Appends timestamped lines to one log file and serves as the ILoggerProvider, so framework
 * loggers write into the same file through Write.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>Writes the server's log to ManicTimeServer.log in the logs folder; also the logger provider of the web host.</summary>
    public class FileLoggerWriter(string logsDir) : ILoggerProvider
    {
        /// <summary>
        /// One lock for all appends, so lines from concurrent writers in this process do not
        /// interleave.
        /// </summary>
        private readonly object _syncRoot = new();

        public string FilePath { get; } = Path.Combine(logsDir, "ManicTimeServer.log");

        public void Write(string level, string category, string message)
        {
            lock (_syncRoot)
            {
                // Runs before every append, so a deleted logs folder is recreated on the next
                // write.
                Directory.CreateDirectory(logsDir);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {category} {message}{Environment.NewLine}");
            }
        }

        public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

        public void Dispose()
        {
        }

        private class Logger(FileLoggerWriter writer, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Trace and Debug are dropped; Information and higher pass.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (IsEnabled(logLevel))
                    writer.Write(logLevel.ToString().ToUpperInvariant(), category, formatter(state, exception) + (exception == null ? "" : " " + exception));
            }
        }
    }
}
