using System.DirectoryServices.AccountManagement;

namespace Oblatix.ManicTime.Server.Users.OnPremises
{
    /// <summary>Windows usernames in the old (pre-Windows 2000) DOMAIN\name form.</summary>
    public static class OldDomainFormat
    {
        /// <summary>The name the domain gives the account of DOMAIN\name now (its user principal name); the same text when it has none. Windows only.</summary>
        public static Task<string> MapDomainAsync(string nameAndDomain, CancellationToken cancellationToken) => Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows())
                throw WindowsUserFinder.NotOnWindows();
            var (domain, name) = WindowsUserFinder.Split(nameAndDomain);
            using var context = WindowsUserFinder.CreateContext(domain);
            using var principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name);
            return string.IsNullOrEmpty(principal?.UserPrincipalName) ? nameAndDomain : principal.UserPrincipalName;
        }, cancellationToken);
    }
}
