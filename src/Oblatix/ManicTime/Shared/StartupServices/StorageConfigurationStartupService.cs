/*
 * At start, refuses any storage provider but SQLite and opens the document store; stop only logs.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.StartupServices
{
    /// <summary>Opens the storage named by DefaultProviderName: the SQLite file in the data folder.</summary>
    public class StorageConfigurationStartupService(DocumentStore documentStore) : IStartupService
    {
        /// <summary>
        /// Settable; any value but SQLite makes the start throw NotSupportedException.
        /// </summary>
        public static string DefaultProviderName { get; set; } = nameof(StorageDataProviderType.SQLite);

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (DefaultProviderName != nameof(StorageDataProviderType.SQLite))
                throw new NotSupportedException("Storage provider " + DefaultProviderName + " is not supported.");
            // The open task is returned as is, so its failure surfaces in the caller's await.
            return documentStore.OpenAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            ApplicationLog.WriteInfo("Storage " + DefaultProviderName + " closed.");
            return Task.CompletedTask;
        }
    }
}
