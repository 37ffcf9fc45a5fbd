/*
 * Helpers for job sequences: AsCollection wraps any sequence of jobs in a DownloadJobCollection,
 * and ForEach runs an action on each item, first copying a non-list sequence into a list so it is
 * enumerated only once.
 */
namespace CYTERIA
{
    using System.Collections.Generic;
    using System.Linq;

    public static class DownloadJobExtensions
    {
        public static DownloadJobCollection AsCollection(this IEnumerable<DownloadService.DownloadJob> jobs)
        {
            return new DownloadJobCollection(jobs);
        }

    }

    internal static class IEnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> e, System.Action<T> forEach)
        {
            var list = e as IList<T> ?? e.ToList();

            foreach(var item in list)
            {
                forEach(item);
            }
        }
    }
}
