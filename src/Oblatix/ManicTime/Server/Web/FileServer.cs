using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web
{
    /// <summary>The folder of the files the web host serves as they are (setting "WebRoot", default wwwroot beside the program).</summary>
    public static class FileServer
    {
        public static string WebRoot { get; private set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");

        public static void Initialize(GlobalAppSettings appSettings) =>
            WebRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, appSettings.Configuration["WebRoot"] ?? "wwwroot"));
    }
}
