namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>The applications a user may use.</summary>
    [Flags]
    public enum ApplicationAccess
    {
        None = 0,
        Timeline = 1,
        Productivity = 2,
        API = 4
    }
}
