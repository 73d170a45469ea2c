/*
 * A link in a telemetry processor chain that marks some items with a sampling percentage of 100
 * before handing every item to the next processor. An item is marked if it is a trace at or above
 * a configured severity, or if its "CategoryName" property starts with one of the configured
 * prefixes. Either rule can be turned off by passing null. Items that do not support sampling are
 * passed on unchanged.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    /// ExcludedTypes only works on single-type samples (either metrics, traces or requests but NOT all together)
    /// Use if you want to add more criterias for when item should not count towards sampling
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;

        private readonly string[]    _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        /// <summary>
        /// Only next is required. A null or empty category list turns off category matching, and a
        /// null severity turns off severity matching.
        /// </summary>
        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel) {
            this._next                  = next ?? throw new ArgumentNullException(nameof(next));
            this._excludedCategories    = excludedCategories;
            this._excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry) {
            if (telemetry is ISupportSampling supportSampling) {
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry)) {
                    // This is the only change made to the item. The severity check runs first, and
                    // the category lookup is skipped when it already matches.
                    supportSampling.SamplingPercentage = 100;
                }
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry) {
            if (_excludedMinSeverityLevel != null) {
                if (telemetry is TraceTelemetry trace) {
                    // For example, with a minimum of Warning, traces at Warning, Error and
                    // Critical match, but Information does not. Only trace items are checked here.
                    return trace.SeverityLevel >= _excludedMinSeverityLevel;
                }
            }
            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry) {
            if (_excludedCategories != null && _excludedCategories.Any()) {
                if (telemetry is ISupportProperties telemetryWithProperties) {
                    if (telemetryWithProperties.Properties.TryGetValue("CategoryName", out string categoryName)) {
                        if (!string.IsNullOrWhiteSpace(categoryName)) {
                            // The prefix match ignores case, so "microsoft" matches the category
                            // "Microsoft.AspNetCore.Hosting". A missing or blank category never
                            // matches.
                            return _excludedCategories.Any(c =>
                                categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }
            }

            return false;
        }
    }
}
