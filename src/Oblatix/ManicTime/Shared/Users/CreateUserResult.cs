/*
 * The new user's id and, when there is one, SID.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record CreateUserResult(int Id, string? Sid);
}
