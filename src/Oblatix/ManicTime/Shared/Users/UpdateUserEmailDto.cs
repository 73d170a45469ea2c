/*
 * Carries a user id and the e-mail address to give that user.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record UpdateUserEmailDto
    {
        public int UserId { get; init; }
        public string Email { get; init; } = "";
    }
}
