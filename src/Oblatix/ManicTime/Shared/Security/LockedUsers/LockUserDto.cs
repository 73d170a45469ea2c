/*
 * Carries the name of the user to lock.
 */
namespace Oblatix.ManicTime.Shared.Security.LockedUsers
{
    public record LockUserDto
    {
        public string? Username { get; init; }
    }
}
