/*
 * Reads the stored server roles: every document of kind "ServerRoles" in the document store,
 * returned as ServerRole records.
 */
using Oblatix.ManicTime.Shared.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
    public class ServerRoleDatabase(DocumentStore store)
    {
        public const string Kind = "ServerRoles";

        public Task<ServerRole[]> GetServerRolesAsync(CancellationToken cancellationToken) => store.GetAllAsync<ServerRole>(Kind, cancellationToken);
    }
}
