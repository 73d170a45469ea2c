namespace Oblatix.ManicTime.Shared.Workspaces.Settings
{
    public class LocalSetting
    {
        /// <summary>Name of the user setting (UserSpecificSettings) holding the user's local settings.</summary>
        public const string SettingName = "Local";
    }
}
