/*
 * Registers the user services in the Autofac container, each as one shared instance for the
 * container's life. UserService is reachable both as itself and as IUserService. UserDatabase,
 * WindowsUserFinder, MultitenancySettings and UserContextScopeFactory are reachable only through
 * their interfaces, so asking for the concrete class does not resolve them. The rest are
 * registered only as themselves.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Repository;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.OnPremises;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>The users part: UserService (also as IUserService, one instance), the user database and what they use.</summary>
    public class UsersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Both registrations share one instance, so anything UserService keeps is the same
            // through either.
            builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
            builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
            builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
            builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
            builder.RegisterType<ServerRoleDatabase>().SingleInstance();
            builder.RegisterType<TeamDatabase>().SingleInstance();
            builder.RegisterType<PasswordHasher>().SingleInstance();
            // TokenGenerator keeps no state, so one instance serves all callers.
            builder.RegisterType<TokenGenerator>().SingleInstance();
            builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
            builder.RegisterType<NotificationService>().SingleInstance();
            builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
            builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
            builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
            builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        }
    }
}
