using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.OnPremises
{
    /// <summary>Windows accounts (local machine or Active Directory); used with Windows authentication only, and on Windows only.</summary>
    public interface IWindowsUserFinder
    {
        /// <summary>The account of "DOMAIN\name" (or "name" on this machine); null when there is none.</summary>
        WindowsUserInfo? Find(string username);

        /// <summary>Takes the full name and e-mail of each Windows user (by SID) from its account.</summary>
        Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);
    }
}
