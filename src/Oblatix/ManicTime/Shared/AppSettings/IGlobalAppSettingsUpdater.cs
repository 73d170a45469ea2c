/*
 * Setters and CommitAsync for the global settings: client settings, custom work times and
 * screenshot settings. The updater is IDisposable, so callers dispose of it when done.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsUpdater : IDisposable
    {
        AppClientSettings GetClientSettings();
        void SetClientSettings(AppClientSettings settings);
        Task CommitAsync(CancellationToken cancellationToken = default);
        List<CustomWorkTime> GetWorkTimeCustomWorkTime();
        void SetWorkTimeCustomWorkTime(List<CustomWorkTime> value);
        void SetScreenshotsSettings(ScreenshotsSettings settings);
        void SetScreenshotsEnabled(bool enabled);
    }
}
