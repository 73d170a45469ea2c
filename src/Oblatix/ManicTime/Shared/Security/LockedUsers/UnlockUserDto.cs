/*
 * Carries the user to unlock together with an ApplicationAccess value.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Security.LockedUsers
{
    public record UnlockUserDto
    {
        public string? Username { get; init; }
        public ApplicationAccess ApplicationAccess { get; init; }
    }
}
