/*
 * A leave and its user, null when no user was found.
 */
using Oblatix.ManicTime.Shared.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public record LeaveWithUser(Leave Leave, ServerUser? User);
}
