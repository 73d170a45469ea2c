namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>The tracker deployment file (ManicTimeTrackerSettings.json) that the administrator keeps in the settings.</summary>
    public class DeploymentFileDto
    {
        public DeploymentFileServerDto? Server { get; set; }

        public string? _override { get; set; }
    }

    public class DeploymentFileServerDto
    {
        public string? Url { get; set; }

        public string? Password { get; set; }
    }
}
