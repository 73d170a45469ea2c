namespace Oblatix.ManicTime.Server.LeaveOfAbsence.Repository
{
    /// <summary>The leave types; UserService takes it, nothing in this server reads one yet.</summary>
    public class LeaveTypeDatabase;
}
