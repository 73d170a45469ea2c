namespace Oblatix.ManicTime.Shared.LeaveOfAbsence
{
    /// <summary>A user's leave from one day to another (both included), stored in the kind "Leaves" with its id.</summary>
    public record Leave(int Id, int UserId, DateOnly From, DateOnly To, string LeaveTypeName);
}
