/*
 * Server settings from two sources: fixed values come from IConfiguration, while values changed at
 * run time live in a JSON file in the data folder. Reads go through GetSnapshot, which loads the
 * file on each call into a read-only view. Writes go through an Updater: getting one waits on a
 * single semaphore and loads the file, its setters change only that in-memory copy, CommitAsync
 * writes the copy back, and Dispose releases the semaphore. So the order is: get the updater, set
 * values, commit, then dispose. Disposing without committing drops the changes.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The server's settings: the configuration (appsettings.json, environment, arguments) with what the server changes at run time
    /// kept in &lt;DataDir&gt;/ServerSettings.json.
    /// </summary>
    public class GlobalAppSettings
    {
        /// <summary>
        /// Lets one updater exist at a time. GetUpdaterForGlobalScopeAsync takes it and
        /// Updater.Dispose gives it back, so an updater that is never disposed blocks every later
        /// one.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new(1, 1);

        public GlobalAppSettings(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        /// <summary>
        /// Binds the section on each access; with no section the result has empty role and scope
        /// maps.
        /// </summary>
        public SingleSignOnSettings SingleSignOn => Configuration.GetSection("SingleSignOn").Get<SingleSignOnSettings>() ?? new();

        /// <summary>
        /// The snapshot keeps the file contents as read now; later commits do not change it.
        /// </summary>
        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(Configuration, Load());

        public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? scope, bool flag) => GetSnapshot();

        public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) => GetUpdaterForGlobalScopeAsync(cancellationToken);

        public async Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
        {
            await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Loading after taking the lock means the updater starts from the last committed
                // file, not from a copy read before another updater's commit.
                return new Updater(this, Load());
            }
            catch
            {
                // If Load throws, for example on malformed JSON, no Updater exists to release the
                // lock, so it is released here.
                _updateLock.Release();
                throw;
            }
        }

        /// <summary>
        /// With DataDir unset this is &lt;program folder&gt;/Data/ServerSettings.json; an absolute
        /// DataDir is used as it is.
        /// </summary>
        private string SettingsFile => Path.Combine(ResolvePath(Configuration["DataDir"] ?? "Data"), "ServerSettings.json");

        /// <summary>
        /// A missing file, or one holding JSON null, gives empty settings, so getters fall back to
        /// their defaults.
        /// </summary>
        private StoredSettings Load() =>
            File.Exists(SettingsFile) ? JsonConvert.DeserializeObject<StoredSettings>(File.ReadAllText(SettingsFile)) ?? new() : new();

        /// <summary>
        /// Path.Combine keeps an absolute path unchanged, so only relative paths are taken from the
        /// program folder; GetFullPath then resolves parts such as "..".
        /// </summary>
        private static string ResolvePath(string path) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));

        private class StoredSettings
        {
            public AppClientSettings? ClientSettings { get; set; }
            public DeploymentFileDto? DeploymentFile { get; set; }
            public ScreenshotsSettings? Screenshots { get; set; }
            public List<CustomWorkTime> CustomWorkTime { get; set; } = new();
            public Dictionary<DateOnly, WorkFreeDay> WorkFreeDays { get; set; } = new();
            public Dictionary<DateOnly, AdditionalWorkDay> AdditionalWorkDays { get; set; } = new();
        }

        private class Snapshot(IConfiguration configuration, StoredSettings stored) : IGlobalAppSettingsSnapshot
        {
            public string DataDir() => ResolvePath(configuration["DataDir"] ?? "Data");

            public string LogsDir() => ResolvePath(configuration["LogsDir"] ?? "Logs");

            public DateTime? MinActivityDate() => configuration.GetValue<DateTime?>("MinActivityDate");

            public string AuthenticationType() => configuration["AuthenticationType"] ?? "ManicTime";

            public bool MultitenancyEnabled() => configuration.GetValue<bool>("Multitenancy:Enabled");

            public ScreenshotsSettings GetScreenshotsSettings() => stored.Screenshots ?? ScreenshotsSettings.Default;

            public DeploymentFileDto? GetDeploymentContent() => stored.DeploymentFile;

            public IEnumerable<KeyValuePair<DateOnly, WorkFreeDay>> GetWorkFreeDays() => stored.WorkFreeDays;

            public IEnumerable<KeyValuePair<DateOnly, AdditionalWorkDay>> GetAdditionalWorkDays() => stored.AdditionalWorkDays;

            public AppClientSettings GetClientSettings() => stored.ClientSettings ?? new();
        }

        private class Updater(GlobalAppSettings owner, StoredSettings stored) : IGlobalAppSettingsUpdater
        {
            private bool _disposed;

            public AppClientSettings GetClientSettings() => stored.ClientSettings ?? new();

            public void SetClientSettings(AppClientSettings settings) => stored.ClientSettings = settings;

            /// <summary>
            /// Returns the stored list itself, so changes made to it are also written by
            /// CommitAsync.
            /// </summary>
            public List<CustomWorkTime> GetWorkTimeCustomWorkTime() => stored.CustomWorkTime;

            public void SetWorkTimeCustomWorkTime(List<CustomWorkTime> value) => stored.CustomWorkTime = value;

            public void SetScreenshotsSettings(ScreenshotsSettings settings) => stored.Screenshots = settings;

            /// <summary>
            /// Copies the stored record with only Enabled changed; with nothing stored it starts
            /// from the default, so false gives (false, null, null, null, false).
            /// </summary>
            public void SetScreenshotsEnabled(bool enabled) =>
                stored.Screenshots = (stored.Screenshots ?? ScreenshotsSettings.Default) with { Enabled = enabled };

            public async Task CommitAsync(CancellationToken cancellationToken = default)
            {
                var file = owner.SettingsFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Writing a side file first and then moving it over the old one leaves readers
                // either the old or the new complete file, never a half-written one.
                await File.WriteAllTextAsync(file + ".tmp", JsonConvert.SerializeObject(stored, Formatting.Indented), cancellationToken).ConfigureAwait(false);
                File.Move(file + ".tmp", file, true);
            }

            public void Dispose()
            {
                // The flag stops a second Dispose from releasing the semaphore again; a second
                // release would exceed its maximum of one.
                if (!_disposed)
                    owner._updateLock.Release();
                _disposed = true;
            }
        }
    }
}
