/*
 * Carries a user id and the Windows SID to store for that user.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    public record UpdateUserWindowsSettings(int UserId, string Sid);
}
