/*
 * Carries a user id and the UTC time of its last sign-in.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record UpdateUserLastLoginDto
    {
        public int UserId { get; init; }
        public DateTime LastLoginAtUtc { get; init; }
    }
}
