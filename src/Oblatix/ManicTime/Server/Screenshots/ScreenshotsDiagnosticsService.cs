using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots;

namespace Oblatix.ManicTime.Server.Screenshots
{
    /// <summary>The screenshots on disk: the screenshots folder of the settings (default &lt;DataDir&gt;/Screenshots), one subfolder per username.</summary>
    public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
    {
        /// <summary>Deletes the user's screenshots folder, if there is one.</summary>
        public Task DeleteUserAsync(string username, CancellationToken cancellationToken)
        {
            var folder = GetUserFolder(username);
            if (folder != null && Directory.Exists(folder))
                Directory.Delete(folder, true);
            return Task.CompletedTask;
        }

        /// <summary>The user's folder (unsafe file name characters as '_'), or null when the name does not make one inside the screenshots folder.</summary>
        private string? GetUserFolder(string username)
        {
            var settings = globalAppSettings.GetSnapshot();
            var root = Path.GetFullPath(ScreenshotStorageConfigurationService.GetScreenshotsDir(settings));
            var invalid = Path.GetInvalidFileNameChars().Append('\\').ToArray();
            var name = string.Concat(username.Select(c => invalid.Contains(c) ? '_' : c));
            var folder = Path.GetFullPath(Path.Combine(root, name));
            return Path.GetDirectoryName(folder) == Path.TrimEndingDirectorySeparator(root) ? folder : null;
        }
    }
}
