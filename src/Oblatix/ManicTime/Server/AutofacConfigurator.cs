/*
 * Builds the server's Autofac container and wraps it as an IServiceProvider. Logging and the HTTP
 * context accessor go in through a service collection. Then the settings, startup arguments,
 * document store, web host and startup services are registered, along with every request handler
 * and module of this assembly. Each call to Configure builds a new container.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server
{
    /// <summary>Builds the one container of the server: every module of this assembly and the shared registrations.</summary>
    public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        public IServiceProvider Configure()
        {
            var assembly = typeof(AutofacConfigurator).Assembly;
            var services = new ServiceCollection();
            // With no application log writer, the logger factory gets no providers, so nothing
            // logged through it is written anywhere.
            services.AddSingleton<ILoggerFactory>(new LoggerFactory(ApplicationLog.Writer == null ? [] : [ApplicationLog.Writer]));
            services.AddLogging();
            services.AddHttpContextAccessor();

            var builder = new ContainerBuilder();
            builder.Populate(services);
            builder.RegisterInstance(appSettings);
            builder.RegisterInstance(startupArguments);
            // This is not a single-instance registration, so the settings snapshot is taken anew
            // at each resolve.
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterInstance(TimeProvider.System);
            builder.RegisterType<DocumentStore>().SingleInstance();
            builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();
            builder.RegisterType<StartupServiceController>().SingleInstance();
            builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
            builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();
            builder.RegisterAssemblyTypes(assembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).AsSelf().InstancePerLifetimeScope();
            builder.RegisterAssemblyModules(assembly);
            builder.RegisterActiveDirectory();

            // The container registers itself: the closure reads the variable only at resolve time,
            // after Build has assigned it. ExternallyOwned keeps the container from disposing
            // itself.
            IContainer container = null!;
            builder.Register(_ => container).As<IContainer>().ExternallyOwned();
            container = builder.Build();
            return new AutofacServiceProvider(container);
        }
    }
}
