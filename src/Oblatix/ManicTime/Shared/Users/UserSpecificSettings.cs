namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>One named setting of a user (e.g. <c>LocalSetting.SettingName</c>) with its serialized value.</summary>
    public record UserSpecificSettings(string Name, string? Value);
}
