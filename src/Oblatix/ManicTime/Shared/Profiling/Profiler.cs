/*
 * Times code blocks: each scope measures from creation to disposal and adds its time and one to
 * its name's total in a shared thread-safe table.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling
{
    /// <summary>Measures named tasks; ProfilerController writes the totals to the log on stop.</summary>
    public static class Profiler
    {
        internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Timings = new();

        /// <summary>
        /// Without an argument, the calling member's name is used.
        /// </summary>
        public static IDisposable Task([CallerMemberName] string name = "") => new Scope(name);

        public static IDisposable NewTask(string name) => Task(name);

        private sealed class Scope(string name) : IDisposable
        {
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            /// <summary>
            /// First scope of a name stores (1, elapsed); 40 ms then 60 ms gives (2, 100 ms).
            /// </summary>
            public void Dispose() =>
                Timings.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
        }
    }
}
