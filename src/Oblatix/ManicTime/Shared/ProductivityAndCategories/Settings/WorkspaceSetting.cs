namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings
{
    public class WorkspaceSetting
    {
        /// <summary>Name of the user setting (UserSpecificSettings) holding the productivity workspace.</summary>
        public const string SettingName = "ProductivityWorkspace";
    }
}
