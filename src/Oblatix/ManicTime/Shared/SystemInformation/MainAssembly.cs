/*
 * The assembly holding this code, read once per process.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public static class MainAssembly
    {
        public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
    }
}
