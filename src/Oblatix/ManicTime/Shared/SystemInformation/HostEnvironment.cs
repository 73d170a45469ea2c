/*
 * Container when the variable is exactly "true", WindowsService for non-interactive Windows, else
 * Console.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public static class HostEnvironment
    {
        public static string Type =>
            Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ? "Container"
            : OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService"
            : "Console";
    }
}
