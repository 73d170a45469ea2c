using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService
{
    /// <summary>The Windows service's name, from the setting "ServiceName" (Windows only).</summary>
    public static class WindowsServiceHelper
    {
        public static string ServiceName { get; private set; } = "ManicTimeServer";

        public static void Initialize(GlobalAppSettings appSettings) =>
            ServiceName = appSettings.Configuration["ServiceName"] ?? ServiceName;
    }
}
