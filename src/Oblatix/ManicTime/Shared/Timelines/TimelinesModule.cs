/*
 * Registers the timeline services with Autofac: all but ErrorHelper as single shared instances,
 * ErrorHelper once per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The timelines, server tagging, tag import and tag editor services.</summary>
public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Only the interface is registered, so resolving the TimelineService class itself fails.
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        // Kept single so every caller shares one per-key lock table.
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TagEditorService>().SingleInstance();
        builder.RegisterType<TagEditorLongUpdateTaskRunner>().SingleInstance();
        builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
    }
}
