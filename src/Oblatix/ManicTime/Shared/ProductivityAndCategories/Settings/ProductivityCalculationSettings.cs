namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings
{
    public class ProductivityCalculationSettings
    {
        /// <summary>Name of the user setting (UserSpecificSettings) holding how productivity is calculated.</summary>
        public const string SettingName = "ProductivityCalculation";
    }
}
