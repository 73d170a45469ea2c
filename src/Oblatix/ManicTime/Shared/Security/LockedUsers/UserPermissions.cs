/*
 * A user's scopes and roles as two string arrays.
 */
namespace Oblatix.ManicTime.Shared.Security.LockedUsers
{
    public record UserPermissions(string[] Scopes, string[] Roles);
}
