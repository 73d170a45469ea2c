/*
 * Makes a new AssignmentUpdater over the same store and user database on each call.
 */
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class AssignmentUpdaterFactory(DocumentStore store, IUserDatabase userDatabase)
    {
        public AssignmentUpdater Create() => new(store, userDatabase);
    }
}
