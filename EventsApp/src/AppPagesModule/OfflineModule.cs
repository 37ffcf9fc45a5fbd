using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppCore.Interfaces;

namespace AppPagesModule
{
    /// <summary>
    /// Stores the pages for offline use. In this namespace (not AppCore.OfflineModule) because
    /// BaseViewModel names it with only AppPagesModule among its imports.
    /// </summary>
    public class OfflineModule : IAppModule
    {
        private readonly AppPagesModule _pages;

        public IAppCoreContext Context { get; set; }

        public OfflineModule(AppPagesModule pages)
        {
            _pages = pages;
        }

        /// <summary>
        /// Fetches "root", "burgermenu" and every page their payloads route to, page by page, so all
        /// of them are in the page cache. Returns how many pages were stored.
        /// </summary>
        public async Task<int> DownloadForOffline()
        {
            var pending = new Queue<string>(new[] { "root", "burgermenu" });
            var seen = new HashSet<string>(pending);
            var stored = 0;
            while (pending.Count > 0)
            {
                var pageId = pending.Dequeue();
                AppPage page;
                try
                {
                    page = await _pages.FetchAppPage(pageId, bypassCache: true);
                }
                catch (Exception)
                {
                    continue;
                }
                if (page?.Payload == null)
                    continue;
                stored++;
                foreach (var route in page.Payload.SelectTokens("$..routeTo").Select(t => t.ToString().TrimStart('!')))
                {
                    // Only plain page ids: "//x", "http:", "external:", "video:", "alert:" … are no pages.
                    if (route.Length > 0 && !route.StartsWith("//") && !route.Contains(":") && seen.Add(route))
                        pending.Enqueue(route);
                }
            }
            return stored;
        }
    }
}

// App.xaml.cs imports this namespace.
namespace AppCore.OfflineModule
{
}
