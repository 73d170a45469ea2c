namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>The settings section "SingleSignOn".</summary>
    public class SingleSignOnSettings
    {
        public SamlSettings SamlSettings { get; set; } = new();
    }

    public class SamlSettings
    {
        public ManicTimeGroupRoleSettings ManicTimeGroupRoles { get; set; } = new();
    }

    /// <summary>
    /// What SAML groups give a user, e.g. "SingleSignOn:SamlSettings:ManicTimeGroupRoles:Roles:Admins:0" = "Administrator":
    /// the members of the group "Admins" get the role Administrator.
    /// </summary>
    public class ManicTimeGroupRoleSettings
    {
        /// <summary>Group name -> roles.</summary>
        public Dictionary<string, string[]> Roles { get; set; } = new();

        /// <summary>Group name -> scopes.</summary>
        public Dictionary<string, string[]> Scopes { get; set; } = new();
    }
}
