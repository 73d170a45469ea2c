using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// The operations that change a user, for the signed-in administrator: e-mail, password and lock only for ManicTime accounts
    /// under ManicTime authentication (e-mail also for Windows accounts), none that shuts the administrator out on itself, and
    /// activation only while the licence has room. A deleted user allows none.
    /// </summary>
    public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool licenseAvailable)
    {
        public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
        {
            var operations = new HashSet<ServerUserOperation>();
            if (user.Deleted)
                return operations;

            var isMe = user.Id == currentUserId;
            var manicTimeAccount = authenticationType == "ManicTime" && user.UserType == "ManicTime";
            var unlocked = user.LockSecret == null;
            var active = user.IsActive && !user.Archived;

            operations.Add(ServerUserOperation.SetPrimaryTeam);
            if (manicTimeAccount || user.UserType == "Windows")
                operations.Add(ServerUserOperation.ChangeEmail);
            if (manicTimeAccount && unlocked)
                operations.Add(ServerUserOperation.ResetPassword);
            if (!isMe)
            {
                if (manicTimeAccount && unlocked)
                    operations.Add(ServerUserOperation.Lock);
                if (active)
                    operations.Add(ServerUserOperation.Deactivate);
                operations.Add(ServerUserOperation.Delete);
            }

            if (!active && licenseAvailable)
                operations.Add(ServerUserOperation.Activate);
            return operations;
        }
    }
}
