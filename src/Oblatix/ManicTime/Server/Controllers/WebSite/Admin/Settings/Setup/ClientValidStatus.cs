namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>The answer of the setup's client user check.</summary>
    public enum ClientValidStatus
    {
        OK,
        Invalid,
        InvalidUser,
        InactiveUser
    }
}
