using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Caching;

namespace AppPagesModule
{
    /// <summary>
    /// Fetches the server's pages (GET /pages/{id}?channel=) for the current channel and keeps them
    /// in the cache under "app_pages_{id}_ch_{channel}", so a page seen once can be shown offline.
    /// </summary>
    public class AppPagesModule : IAppModule
    {
        public const string ChannelItem = "AppPages.Channel";
        public const string NotificationChannelItem = "AppPages.NotificationChannel";

        private readonly IRestAppModule _rest;
        private readonly ICacheModule _cache;
        private static bool s_forceRefetch;

        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Pages cached before this moment are fetched again (still shown offline).
        /// </summary>
        public static DateTime CacheExpirationResetPoint { get; set; } = DateTime.MinValue;

        public AppPagesModule(IAppCoreContext context, IRestAppModule rest, ICacheModule cache)
        {
            Context = context;
            _rest = rest;
            _cache = cache;
        }

        /// <summary>
        /// Kept as a context item, where the QR code service, surveys and push registration read it.
        /// </summary>
        public string CurrentChannel
        {
            get => Context.GetItem(ChannelItem) as string;
            set
            {
                Context.SetItem(ChannelItem, value);
                Context.SetItem(NotificationChannelItem, value);
            }
        }

        public static void ForceRefetchDataNextTime() => s_forceRefetch = true;

        public static string PageCacheKey(string pageId, string channel) => $"app_pages_{pageId}_ch_{channel}";

        /// <summary>
        /// Without bypassCache and with a cacheExpiration, a cached page younger than it is
        /// returned as is. Otherwise the page is fetched (onFetchFunc wraps the request, e.g. a
        /// loading dialog); if that fails, the cached page no older than fallBackToCacheIfExpired
        /// (default Globals.CacheOfflineTimeExpiration days) is returned.
        /// </summary>
        public async Task<AppPage> FetchAppPage(string pageId, bool bypassCache = false, Func<IDisposable> onFetchFunc = null,
            TimeSpan cacheExpiration = default, TimeSpan fallBackToCacheIfExpired = default, CancellationToken? cancellationToken = null)
        {
            var channel = CurrentChannel ?? "";
            var key = PageCacheKey(pageId, channel);
            if (fallBackToCacheIfExpired == default)
                fallBackToCacheIfExpired = TimeSpan.FromDays(EventsApp.Core.Globals.CacheOfflineTimeExpiration);

            var operation = _cache.Get(key, async ct =>
            {
                (cancellationToken ?? ct).ThrowIfCancellationRequested();
                using (onFetchFunc?.Invoke())
                {
                    var response = await _rest.Get($"/pages/{Uri.EscapeDataString(pageId)}?channel={Uri.EscapeDataString(channel)}");
                    if (!response.Success)
                        throw new InvalidOperationException($"Pagina {pageId} non disponibile ({response.StatusCode})", response.Exception);
                    var page = response.ContentAs<AppPage>();
                    await FetchContents(page);
                    return page;
                }
            });

            var refetch = bypassCache || s_forceRefetch || cacheExpiration == default
                || _cache.GetLastModified(key) < CacheExpirationResetPoint;
            s_forceRefetch = false;

            return refetch
                ? await operation.TryGet(fallBackToCacheIfExpired)
                : await operation.CacheOrGet(cacheExpiration, fallBackToCacheIfExpired);
        }

        /// <summary>
        /// An HTML page names its files as "contents:{key}"; they are fetched with the page, so
        /// HtmlWebPageViewModel finds them local.
        /// </summary>
        private async Task FetchContents(AppPage page)
        {
            var keys = Regex.Matches(page?.Payload?["contents"]?.ToString() ?? "", "contents:(?<url>[^\"^']*)")
                .Select(m => m.Groups["url"].Value).Distinct().ToArray();
            if (keys.Length > 0)
                await Context.ResolveModule<IAppContentModule>().Fetch(keys);
        }

        /// <summary>
        /// A page built elsewhere (e.g. pushed by a web app) may carry only its id: the rest is
        /// taken from the server's page.
        /// </summary>
        public async Task FetchAppPageMissingData(AppPage page)
        {
            if (page.Payload != null && !string.IsNullOrEmpty(page.PageType))
                return;
            var full = await FetchAppPage(page.CorrelationId);
            page.PageType = page.PageType ?? full.PageType;
            page.Title = page.Title ?? full.Title;
            page.ShowTitle = page.ShowTitle || full.ShowTitle;
            page.Payload = page.Payload ?? full.Payload;
            if (page.ListAccessGroup == null || page.ListAccessGroup.Count == 0)
                page.ListAccessGroup = full.ListAccessGroup;
        }

        public Task InvalidatePageCache(string pageId, string channel)
        {
            return _cache.InvalidateCacheFor(PageCacheKey(pageId, channel));
        }
    }
}
