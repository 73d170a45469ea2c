namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>What an administrator may do with a user.</summary>
    public enum ServerUserOperation
    {
        View,
        SetPrimaryTeam,
        ChangeEmail,
        ResetPassword,
        Lock,
        Deactivate,
        /// <summary>Make an archived or deactivated user active again (takes a licence seat).</summary>
        Activate,
        Delete
    }
}
