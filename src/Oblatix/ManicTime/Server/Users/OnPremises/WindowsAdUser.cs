using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.OnPremises
{
    /// <summary>
    /// A Windows (Active Directory) account: a Windows user keyed by its SID. A full name "BUILTIN\Group" stands for a member of
    /// that group's account.
    /// </summary>
    /// <param name="nameAndDomain">DOMAIN\name.</param>
    public class WindowsAdUser(string sid, string username, string nameAndDomain, string fullName, string? mailAddress = null) : IUserSource
    {
        public string UserType => "Windows";
        public string UserKey => Sid;
        public string Sid { get; } = sid;
        public string Username { get; } = username;
        public string NameAndDomain { get; } = nameAndDomain;
        public string FullName { get; } = fullName;
        public string? MailAddress { get; } = mailAddress;

        public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult<UserDetails?>(new UserDetails(FullName, MailAddress));
    }
}
