/*
 * The scopes and roles a user gets from its SAML groups.
 */
namespace Oblatix.ManicTime.Server.SingleSignOn.Saml
{
    public record UserGroupRoles(IEnumerable<string> Scopes, IEnumerable<string> Roles);
}
