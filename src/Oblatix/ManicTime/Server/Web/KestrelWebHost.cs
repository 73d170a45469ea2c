/*
 * Hosts the ASP.NET Core site on Kestrel inside the existing Autofac container. Initialize must
 * run before Start. It builds the host with services from a child lifetime scope, the global
 * configuration, logging to the file logger, controllers from this assembly and the extra ones,
 * and the startup class made from the configuration and the container. Start and Stop block until
 * the host has started or stopped.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web
{
    /// <summary>The web host over ASP.NET Core/Kestrel, bound to the "Url" setting; controllers are served from a child scope of the container.</summary>
    public class KestrelWebHost(IContainer container, GlobalAppSettings appSettings) : IWebHost, IDisposable
    {
        private IHost? _host;

        /// <summary>
        /// Without the setting, the server listens on the loopback address, port 8080, only.
        /// </summary>
        public string? Url { get; } = appSettings.Configuration["Url"] ?? "http://127.0.0.1:8080";

        public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
        {
            // This assembly is put first and Distinct drops repeats, so passing it again adds no
            // second part.
            var controllerAssemblies = additionalControllerAssemblies.Prepend(typeof(KestrelWebHost).Assembly).Distinct().ToArray();
            _host = new HostBuilder()
                .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container.BeginLifetimeScope))
                .ConfigureAppConfiguration(configuration => configuration.AddConfiguration(appSettings.Configuration))
                .ConfigureLogging((context, logging) => logging.ClearProviders().AddConfiguration(context.Configuration.GetSection("Logging")).AddProvider(fileLoggerWriter))
                .ConfigureWebHost(web => web
                    .UseKestrel()
                    .UseUrls(Url!)
                    .UseWebRoot(FileServer.WebRoot)
                    .ConfigureServices(services => services.AddControllers().ConfigureApplicationPartManager(manager =>
                    {
                        // Assemblies already registered as parts are skipped, so no controller
                        // assembly is added twice.
                        foreach (var assembly in controllerAssemblies.Where(a => !manager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == a)))
                            manager.ApplicationParts.Add(new AssemblyPart(assembly));
                    }))
                    .UseStartup(context => (TStartup)Activator.CreateInstance(typeof(TStartup), context.Configuration, container)!))
                .Build();
        }

        public bool Start()
        {
            // Throws NullReferenceException if Initialize was not called.
            _host!.StartAsync().GetAwaiter().GetResult();
            ApplicationLog.WriteInfo("Listening on " + Url);
            return true;
        }

        public void Stop(string reason)
        {
            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
            // Waits up to 30 seconds for shutdown, and does nothing if the host was never built.
            _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        }

        public void Dispose() => _host?.Dispose();
    }
}
