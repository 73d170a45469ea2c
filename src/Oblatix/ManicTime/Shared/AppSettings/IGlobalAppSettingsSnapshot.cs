/*
 * A read-only view of the global settings: data and log folders, authentication, multitenancy,
 * screenshots, the deployment file, client settings, and the work-free and additional work days by
 * date.
 */
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDir();
        string LogsDir();
        DateTime? MinActivityDate();
        string AuthenticationType();
        bool MultitenancyEnabled();
        ScreenshotsSettings GetScreenshotsSettings();
        DeploymentFileDto? GetDeploymentContent();
        IEnumerable<KeyValuePair<DateOnly, WorkFreeDay>> GetWorkFreeDays();
        IEnumerable<KeyValuePair<DateOnly, AdditionalWorkDay>> GetAdditionalWorkDays();
        AppClientSettings GetClientSettings();
    }
}
