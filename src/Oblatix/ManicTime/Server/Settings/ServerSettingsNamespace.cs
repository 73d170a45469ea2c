// GetPersonalLeaveChartRequest.cs and UserService.4.cs import this namespace; the settings they read are members of
// IGlobalAppSettingsSnapshot / IGlobalAppSettingsUpdater (Oblatix.ManicTime.Shared.AppSettings), so it holds no type.
namespace Oblatix.ManicTime.Server.Settings
{
}
