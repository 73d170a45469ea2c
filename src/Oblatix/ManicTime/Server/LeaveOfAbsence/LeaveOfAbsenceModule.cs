/*
 * Registers the leave service once per lifetime scope and one range service provider for the whole
 * container.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveOfAbsenceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LeaveService>().InstancePerLifetimeScope();
            builder.RegisterType<RangeServiceProvider>().SingleInstance();
        }
    }
}
