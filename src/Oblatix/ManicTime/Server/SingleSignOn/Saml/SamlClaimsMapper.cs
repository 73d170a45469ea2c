using Oblatix.ManicTime.Server.Security.SamlTokens;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.SingleSignOn.Saml
{
    public static class SamlClaimsMapper
    {
        /// <summary>The scopes and roles the settings give to the token's groups (group names compared ignoring case), each once.</summary>
        public static UserGroupRoles MapToUserGroupRoles(SamlAccessToken token, ManicTimeGroupRoleSettings groupRoles)
        {
            var groups = token.Groups ?? [];
            return new UserGroupRoles(Map(groupRoles.Scopes), Map(groupRoles.Roles));

            string[] Map(Dictionary<string, string[]> byGroup) => byGroup
                .Where(a => groups.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                .SelectMany(a => a.Value)
                .Distinct()
                .ToArray();
        }
    }
}
