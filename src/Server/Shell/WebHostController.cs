/*
 * Starts and stops the server's web host inside the process. Initialize runs once: it sets the
 * working directory, runs platform and file-server setup, creates the data and log directories,
 * builds the service provider and web host, and can start the host. Stop tears down in a fixed
 * order: stop the host, dispose it, stop startup services under a timeout, then stop profiling.
 * Each of these steps is isolated, so one failure does not skip the rest. Shutdown only logs an
 * application-stop entry.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public partial class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        /// <summary>
        /// Set by Initialize; a non-null value means initialization has happened, and Initialize
        /// refuses to run again.
        /// </summary>
        private IServiceProvider? _serviceProvider;
        /// <summary>
        /// Cleared by Stop after a disposable host is disposed.
        /// </summary>
        private IWebHost? _webHost;
        private StartupServiceController? _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }

        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + ".Stop"))
                {
                    ExecuteAndLogError(() =>
                    {
                        // Without a host there is nothing to stop, so only the reason is logged;
                        // otherwise the host's own Stop receives it.
                        if(_webHost == null)
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        else
                            _webHost.Stop(reason);
                    });

                    ExecuteAndLogError(() =>
                    {
                        // The field is cleared only after Dispose succeeds; if Dispose throws, the
                        // reference is kept.
                        if(_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // The overall wait is capped at three minutes while services get one
                        // minute to stop; on cancellation, Wait throws OperationCanceledException,
                        // which ExecuteAndLogError logs.
                        var cts = new CancellationTokenSource();
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                // Runs after the profiler task scope has been disposed, so that task is closed
                // before profiling stops.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                // Printed even if something outside the ExecuteAndLogError wrappers throws.
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        /// <summary>
        /// Runs an action and logs any exception instead of rethrowing it, so Stop continues with
        /// its next step.
        /// </summary>
        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
        {
            if (_serviceProvider != null)
                throw new InvalidOperationException("Already initialized.");

            // Relative paths are then resolved against the main assembly's folder rather than the
            // launching directory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

            //Init
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                WindowsServiceHelper.Initialize(_appSettings);
            FileServer.Initialize(_appSettings);

            //Directories
            var resolvedSettingSnapshot = _appSettings.GetSnapshot();
            // Both directories and the minimum activity date logged below come from the same
            // single snapshot of settings.
            EnsureDirectoryExists(resolvedSettingSnapshot.DataDir());
            EnsureDirectoryExists(resolvedSettingSnapshot.LogsDir());

            try
            {
                Console.WriteLine($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} started.");
                // The defaults are SQLite storage and local-disk screenshots, set ahead of
                // Configure.
                StorageConfigurationStartupService.DefaultProviderName = nameof(StorageDataProviderType.SQLite);
                ScreenshotStorageConfigurationService.DefaultProviderName = nameof(ScreenshotStorageDataProviderType.LocalDisk);

                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();

                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
                // The URL is returned only when start is true and Start reports success; with
                // start false, Start is never called and the result is null.
                return start && _webHost.Start() ? _webHost.Url : null;
            }
            finally
            {
                // These lines are logged even when configuration or startup throws; the exception
                // still propagates to the caller.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                var minActivityDate = resolvedSettingSnapshot.MinActivityDate();
                // The date is formatted as yyyy-MM-dd with the invariant culture, so the log does
                // not depend on the machine's locale.
                if (minActivityDate != null)
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public void Shutdown() => ApplicationLog.WriteInfo(new ApplicationStopLogEntry());

        /// <summary>
        /// Creates a missing directory and announces it on the console; existing directories are
        /// left untouched.
        /// </summary>
        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Console.WriteLine("Creating directory: {0}", path);
                Directory.CreateDirectory(path);
            }
        }
    }
}
