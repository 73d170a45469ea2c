/*
 * Logs the application time and each name's count and total, longest first, then clears the totals
 * so timing restarts.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling
{
    public static class ProfilerController
    {
        public static void Stop(Func<TimeSpan> getAppTime)
        {
            ApplicationLog.WriteInfo("Profiler: application time " + getAppTime());
            foreach (var (name, timing) in Profiler.Timings.OrderByDescending(t => t.Value.Total))
                ApplicationLog.WriteInfo($"Profiler: {name} x{timing.Count} {timing.Total.TotalMilliseconds:0} ms");
            Profiler.Timings.Clear();
        }
    }
}
