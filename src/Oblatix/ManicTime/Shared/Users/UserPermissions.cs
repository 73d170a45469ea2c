namespace Oblatix.ManicTime.Shared.Users
{
    public record UserPermissions(string[] Scopes, string[] Roles);
}
