/*
 * Starts the services one at a time in registration order, logging each, and stops them in reverse
 * order under one shared deadline.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices
{
    public class StartupServiceController(IEnumerable<IStartupService> services)
    {
        /// <summary>
        /// Copied once, so start and stop walk the same list.
        /// </summary>
        private readonly IStartupService[] _services = services.ToArray();

        public async Task StartAllServicesAsync(CancellationToken cancellationToken)
        {
            foreach (var service in _services)
            {
                // Each start is awaited first; a failure ends the loop, leaving later services
                // unstarted.
                await service.StartAsync(cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo("Started " + service.GetType().Name);
            }
        }

        public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout covers all stops together, not each one.
            cts.CancelAfter(timeout);
            foreach (var service in _services.Reverse())
            {
                await service.StopAsync(cts.Token).ConfigureAwait(false);
                ApplicationLog.WriteInfo("Stopped " + service.GetType().Name);
            }
        }
    }
}
