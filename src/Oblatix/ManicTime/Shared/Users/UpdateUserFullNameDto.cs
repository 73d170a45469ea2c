/*
 * Carries a user id and the full name to give that user.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record UpdateUserFullNameDto
    {
        public int UserId { get; init; }
        public string FullName { get; init; } = "";
    }
}
