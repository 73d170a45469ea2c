/*
 * Removes a user and the settings and timelines tied to that user. Delete marks the stored user as
 * deleted, saves it, and then clears references to deleted users. DeleteUserCustomWorkTime removes
 * custom work-time entries aimed at the user's id from app settings. UserDeleted deletes every
 * timeline owned by the user. These three methods share no state and each can be called on its
 * own.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.Delete");
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // An unknown id or an already-deleted user returns without doing anything. Repeated
            // calls are therefore harmless, and reference cleanup runs only after a new deletion.
            if (user == null || user.Deleted)
                return;
            await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllDeletedUserReferencesAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteUserCustomWorkTime(int userId, CancellationToken cancellationToken)
        {
            var globalAppSettings = _globalAppSettings.GetSnapshot();
            var openIdConnectEnabled = globalAppSettings.AuthenticationType() == "OpenIdConnect";
            var supportsMultitenancy = openIdConnectEnabled && globalAppSettings.MultitenancyEnabled();

            // OpenID Connect with multitenancy uses GetUpdaterAsync; every other case uses the
            // global-scope updater. The updater is obtained with CancellationToken.None, so the
            // caller's token only affects the commit.
            using (var updater = openIdConnectEnabled && supportsMultitenancy
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
            {
                var workTimeCustomWorkTime = updater.GetWorkTimeCustomWorkTime();
                // The user id is compared with TimelineId, and entries with no dynamic period are
                // kept. ToArray collects the matches before RemoveRange changes the list.
                var removeElements = workTimeCustomWorkTime.Where(x => x.DynamicTimePeriod != null && x.DynamicTimePeriod.TimelineId == userId).ToArray();
                // Settings are written and committed only when at least one entry was removed.
                if (removeElements.Any())
                {
                    workTimeCustomWorkTime.RemoveRange(removeElements);
                    updater.SetWorkTimeCustomWorkTime(workTimeCustomWorkTime);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task UserDeleted(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            foreach (var timeline in timelines.Where(x => x.UserId == userId))
            {
                // The matching timelines are deleted one at a time, each awaited in turn, and each
                // call passes the label "DeleteUser".
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
