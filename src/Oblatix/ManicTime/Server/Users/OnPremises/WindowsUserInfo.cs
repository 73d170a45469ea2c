namespace Oblatix.ManicTime.Server.Users.OnPremises
{
    /// <summary>A Windows account found by name: its domain (or machine) and account name.</summary>
    public record WindowsUserInfo(string Domain, string Username);
}
