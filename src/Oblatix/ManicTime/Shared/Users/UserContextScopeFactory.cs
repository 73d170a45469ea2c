/*
 * Implements IUserContextScopeFactory with no members of its own.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public class UserContextScopeFactory : IUserContextScopeFactory;
}
