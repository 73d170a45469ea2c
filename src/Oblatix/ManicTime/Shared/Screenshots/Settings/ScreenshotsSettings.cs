namespace Oblatix.ManicTime.Shared.Screenshots.Settings
{
    /// <param name="Dir">Screenshots folder; null is the default folder.</param>
    /// <param name="ProviderName">Screenshot storage; null is the default (ScreenshotStorageConfigurationService.DefaultProviderName).</param>
    /// <param name="DeleteExpired">Screenshots older than KeepDays are removed.</param>
    public record ScreenshotsSettings(bool Enabled, string? Dir, string? ProviderName, int? KeepDays, bool DeleteExpired)
    {
        public static readonly ScreenshotsSettings Default = new(true, null, null, null, false);
    }
}
