namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>The signed-in user and what its roles allow: "Administrator" may do every operation, other users none of them.</summary>
    public record AuthorizationToken(int UserId, string Username, string[] Roles)
    {
        public const string AdministratorRole = "Administrator";

        public bool IsAuthorized(Operation operation) => Roles.Contains(AdministratorRole);

        public void AssertAuthorized(Operation operation)
        {
            if (!IsAuthorized(operation))
                throw new UnauthorizedAccessException($"User {Username} is not allowed to {operation}.");
        }
    }
}
