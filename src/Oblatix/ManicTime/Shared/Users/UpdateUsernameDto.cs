/*
 * Names a username to change, by its old and its new value.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record UpdateUsernameDto(string OldUsername, string NewUsername);
}
