namespace Oblatix.ManicTime.Shared.StartupServices
{
    /// <summary>A service that the server starts after its web host and stops on shutdown.</summary>
    public interface IStartupService
    {
        Task StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}
