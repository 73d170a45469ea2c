using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
    {
        /// <summary>Everything the administrator may do with the user: view it (unless deleted) and change it.</summary>
        public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
        {
            var operations = builder.Build(user).ToHashSet();
            if (!user.Deleted)
                operations.Add(ServerUserOperation.View);
            return operations;
        }

        /// <summary>The operations that change the user.</summary>
        public IReadOnlySet<ServerUserOperation> GetOperationsToMutateThisUserOnly(ServerUser user) => builder.Build(user);
    }
}
