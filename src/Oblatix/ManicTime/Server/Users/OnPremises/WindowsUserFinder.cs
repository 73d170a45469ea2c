/*
 * Looks up Windows accounts through System.DirectoryServices.AccountManagement, in the local
 * machine's account store or in a domain, depending on the name. Find resolves DOMAIN\name by SAM
 * account name. The update pass re-reads each user that has a SID and writes changed display names
 * and e-mails back to the user database. Split and CreateContext are shared with OldDomainFormat.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.OnPremises
{
    public class WindowsUserFinder(IUserDatabase userDatabase) : IWindowsUserFinder
    {
        public WindowsUserInfo? Find(string username)
        {
            if (!OperatingSystem.IsWindows())
                throw NotOnWindows();
            var (domain, name) = Split(username);
            using var context = CreateContext(domain);
            using var principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name);
            return principal == null ? null : new WindowsUserInfo(domain, principal.SamAccountName);
        }

        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            if (!OperatingSystem.IsWindows())
                throw NotOnWindows();
            // Users without a WindowsSid are skipped; the domain comes from WindowsUsername, or
            // from Username when that is null.
            foreach (var user in users.Where(u => u.WindowsSid != null))
            {
                string? fullName, email;
                using (var context = CreateContext(Split(user.WindowsUsername ?? user.Username).Domain))
                using (var principal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, user.WindowsSid!))
                {
                    // An account that is no longer found is left as stored.
                    if (principal == null)
                        continue;
                    fullName = principal.DisplayName;
                    email = principal.EmailAddress;
                }

                // Empty directory values never clear stored ones, and a write happens only when
                // the value differs.
                if (!string.IsNullOrEmpty(fullName) && fullName != user.FullName)
                    await userDatabase.UpdateFullNameAsync(new() { UserId = user.Id, FullName = fullName }, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(email) && email != user.Email)
                    await userDatabase.UpdateEmailAsync(new() { UserId = user.Id, Email = email }, cancellationToken).ConfigureAwait(false);
            }
        }

        internal static PlatformNotSupportedException NotOnWindows() => new("Windows accounts can only be looked up on Windows.");

        /// <summary>"DOMAIN\name" -> (DOMAIN, name); "name" -> (this machine, name).</summary>
        internal static (string Domain, string Name) Split(string username)
        {
            var i = username.IndexOf('\\');
            // Splits at the first backslash: "A\b\c" gives ("A", "b\c").
            return i < 0 ? (Environment.MachineName, username) : (username[..i], username[(i + 1)..]);
        }

        /// <summary>
        /// A domain equal to this machine's name, ignoring case, uses the local account store.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static PrincipalContext CreateContext(string domain) =>
            string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? new PrincipalContext(ContextType.Machine)
                : new PrincipalContext(ContextType.Domain, domain);
    }
}
