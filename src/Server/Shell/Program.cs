/*
 * Sets the cipher key and IV, reads configuration and sets the file log, then takes one of two
 * runs. The admin run adds the administrator role to a found or newly created user. The server run
 * either hands a WebHostController to the Windows service host, or starts it and waits for a stop
 * signal.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Shell
{
    /// <summary>
    /// The start: runs the server until Ctrl+C / SIGTERM (on Windows, when not interactive, as a service), or with
    /// `addadmin -u NAME -p PASSWORD` makes that ManicTime user an administrator and exits.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            CipherSetup.InitializeKey();
            CipherSetup.InitializeIv();

            // Only an exact first argument "addadmin" chooses the admin run. args[1..] drops that
            // argument so -u and -p parse as switches mapped to AddAdmin:Username and
            // AddAdmin:Password. Later sources win, so the command line overrides environment
            // variables and the JSON file.
            var addAdmin = args.FirstOrDefault() == "addadmin";
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
                .AddEnvironmentVariables()
                .AddCommandLine(addAdmin ? args[1..] : args, new Dictionary<string, string> { ["-u"] = "AddAdmin:Username", ["-p"] = "AddAdmin:Password" })
                .Build();
            var appSettings = new GlobalAppSettings(configuration);
            var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
            ApplicationLog.Writer = fileLoggerWriter;

            // Main is synchronous, so it blocks on the task, and the task's result of 0 or 2
            // becomes the exit code.
            if (addAdmin)
                return AddAdministratorAsync(appSettings, configuration["AddAdmin:Username"], configuration["AddAdmin:Password"], args).GetAwaiter().GetResult();

            var appTime = Stopwatch.StartNew();
            var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);
            // ServiceBase.Run blocks until the service stops; Main then returns 0.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new WebHostService(webHostController));
                return 0;
            }

            // The signal handlers only set this event, so stopping runs on the main thread after
            // Wait returns.
            using var stopRequested = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal);
            webHostController.Start(CancellationToken.None);
            stopRequested.Wait();
            webHostController.Stop("Stop signal received");
            webHostController.Shutdown();
            return 0;

            void OnStopSignal(PosixSignalContext context)
            {
                // Cancelling the default termination keeps the process alive for Stop and Shutdown
                // to run.
                context.Cancel = true;
                stopRequested.Set();
            }
        }

        private static async Task<int> AddAdministratorAsync(GlobalAppSettings appSettings, string? username, string? password, string[] args)
        {
            // Exit code 2 marks a usage error, for example when -p is left out.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Console.Error.WriteLine("Usage: ManicTimeServer addadmin -u NAME -p PASSWORD");
                return 2;
            }

            var services = AutofacConfiguratorFactory.Create(appSettings, new ServerStartupArguments(args)).Configure();
            var userDatabase = services.GetRequiredService<IUserDatabase>();
            // An existing user with that username is reused and keeps its password; only a missing
            // user is created as a local user with the given password.
            var user = await userDatabase.GetUserByUsernameAsync(username, CancellationToken.None).ConfigureAwait(false)
                ?? await services.GetRequiredService<UserService>().CreateUserAsync(new LocalUser(username, password), CancellationToken.None).ConfigureAwait(false);
            await userDatabase.UpdateUserInfoAsync(new UpdateUserInfoDto
            {
                UserId = user.Id,
                SamlSubject = user.SamlSubject,
                Scopes = user.Scopes,
                Roles = [.. user.Roles.Union([AuthorizationToken.AdministratorRole])]
            }, CancellationToken.None).ConfigureAwait(false);
            Console.WriteLine($"User {username} is an administrator.");
            return 0;
        }
    }
}
