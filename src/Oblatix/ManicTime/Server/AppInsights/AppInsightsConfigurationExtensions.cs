/*
 * Turns on Application Insights sampling at startup from the bound AppInsightsSamplingSettings.
 * When enabled, it may add an ExtendedSamplingTelemetryProcessor and then the standard sampling
 * processor to the default sink's processor chain. It then rebuilds the chain and logs the
 * settings as JSON.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var samplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
            // A null or out-of-range Percentage, such as 150 or -1, skips all setup, so telemetry
            // is not sampled and nothing is logged.
            if (samplingSettings.Percentage != null && samplingSettings.Percentage >= 0 && samplingSettings.Percentage <= 100) {
                var configuration = app.ApplicationServices.GetService<TelemetryConfiguration>();
                var builder       = configuration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
                if (samplingSettings.ExcludedCategories != null || samplingSettings.ExcludedMinSeverityLevel != null) {
                    // Added before UseSampling, so this processor sees each item before the
                    // sampling processor does.
                    builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, samplingSettings.ExcludedCategories, samplingSettings.ExcludedMinSeverityLevel));
                }

                // The array is joined with commas, e.g. ["Request","Event"] gives "Request,Event";
                // a null array stays null.
                var excludedTypes = samplingSettings.ExcludedTypes == null
                    ? null
                    : string.Join(",", samplingSettings.ExcludedTypes);
                // The cast cannot fail because Percentage was checked for null above; the final
                // null passes no included-types list.
                builder.UseSampling((double) samplingSettings.Percentage, excludedTypes, null);
                // Build installs the processors added above; without it they never take part in
                // the chain.
                builder.Build();

                var loggerFactory = app.ApplicationServices.GetService<ILoggerFactory>();
                var logger        = loggerFactory.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
                logger.LogInformation("Sampling enabled: " + samplingSettings.ToJson());
            }

            return app;
        }
    }
}
