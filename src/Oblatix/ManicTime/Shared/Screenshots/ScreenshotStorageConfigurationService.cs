/*
 * At start, checks that the screenshot storage, from settings or the static default, is LocalDisk,
 * then creates and logs the folder; stop only logs.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots
{
    /// <summary>Prepares the screenshot storage named by DefaultProviderName: "LocalDisk" keeps screenshots in the screenshots folder.</summary>
    public class ScreenshotStorageConfigurationService(GlobalAppSettings appSettings) : IStartupService
    {
        /// <summary>
        /// Settable; used when settings name no provider, and for the stop message.
        /// </summary>
        public static string DefaultProviderName { get; set; } = nameof(ScreenshotStorageDataProviderType.LocalDisk);

        /// <summary>
        /// A configured folder wins; otherwise Screenshots under the data folder.
        /// </summary>
        public static string GetScreenshotsDir(IGlobalAppSettingsSnapshot settings) =>
            settings.GetScreenshotsSettings().Dir ?? Path.Combine(settings.DataDir(), "Screenshots");

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var provider = appSettings.GetSnapshot().GetScreenshotsSettings().ProviderName ?? DefaultProviderName;
            // Exact, case-sensitive match, so "localdisk" fails the start.
            if (provider != nameof(ScreenshotStorageDataProviderType.LocalDisk))
                throw new NotSupportedException("Screenshot storage " + provider + " is not supported.");
            var dir = GetScreenshotsDir(appSettings.GetSnapshot());
            // Also creates missing parent folders; an existing folder is kept.
            Directory.CreateDirectory(dir);
            ApplicationLog.WriteInfo("Screenshots folder: " + dir);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            ApplicationLog.WriteInfo("Screenshot storage " + DefaultProviderName + " closed.");
            return Task.CompletedTask;
        }
    }
}
