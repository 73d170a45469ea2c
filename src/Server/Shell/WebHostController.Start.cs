/*
 * Starts the server: it initializes the web host with Startup and the process arguments, then
 * starts the startup services from its service provider and returns the URL from initialization.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Server.Shell
{
    public partial class WebHostController
    {
        /// <summary>Initializes and starts the web host, then the startup services (storage, screenshot storage).</summary>
        public string? Start(CancellationToken cancellationToken)
        {
            var url = Initialize<Startup>(new ServerStartupArguments(Environment.GetCommandLineArgs()), [], true);
            _startupServiceController = _serviceProvider!.GetRequiredService<StartupServiceController>();
            // Blocks until all startup services have started; a cancelled token ends the wait with
            // OperationCanceledException.
            _startupServiceController.StartAllServicesAsync(cancellationToken).Wait(cancellationToken);
            return url;
        }
    }
}
