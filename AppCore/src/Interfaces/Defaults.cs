using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AppCore.Interfaces
{
    public static class Defaults
    {
        public static bool EnableCookies { get; set; } = false;
    }

    public static class Const
    {
        /// <summary>
        /// One or more "/segment" parts, no empty segment and no characters a file name cannot hold.
        /// </summary>
        public static readonly Regex ValidFileKeyRegex = new Regex(@"^(/[^/\\:*?""<>|\x00-\x1f]+)+$");
    }

    /// <summary>
    /// Runs async work to completion from synchronous code, off the caller's synchronization context.
    /// </summary>
    public static class Sync
    {
        public static void Run(Func<Task> action)
        {
            Task.Run(action).GetAwaiter().GetResult();
        }

        public static T Run<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
