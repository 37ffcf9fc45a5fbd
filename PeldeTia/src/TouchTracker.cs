using System.Collections.Concurrent;
using System.Threading;

namespace PeldeTia
{
    /// <summary>
    /// Names touch ids for tracing, in the order they are first seen ("touch 1", "touch 2" …), so
    /// a trace reads the same whatever ids the platform hands out.
    /// </summary>
    public static class TouchTracker
    {
        private static readonly ConcurrentDictionary<long, string> names = new ConcurrentDictionary<long, string>();
        private static int seen;

        public static string GetName(long id) => names.GetOrAdd(id, _ => "touch " + Interlocked.Increment(ref seen));
    }
}
