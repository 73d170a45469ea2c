namespace Oblatix.ManicTime.Shared.Security.ServerRoles
{
    /// <summary>A role set of the server, stored in the kind "ServerRoles" (id = <see cref="Name"/>); those enabled by default are given to new users.</summary>
    public record ServerRole(string Name, bool IsEnabledByDefault, string[] Scopes, string[] Roles);
}
