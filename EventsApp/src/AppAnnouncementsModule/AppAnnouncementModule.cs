/*
 * Fetches an announcements module's list for the current channel through the shared cache and
 * returns it sorted by date. The cache key combines the module id and the channel, so each channel
 * has its own entry. bypassCache picks between two cache calls, TryGet and CacheOrGet. Both are
 * given the same offline window in days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Caching;

namespace AppAnnouncementsModule
{
    /// <summary>
    /// Shape that the server's announcement JSON is read into; Date is the only field the module
    /// itself uses, for sorting.
    /// </summary>
    public class Announcement
    {
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public string Link { get; set; }
        public string RouteTo { get; set; }
    }

    /// <summary>
    /// An announcements module's announcements, newest first.
    /// </summary>
    public class AppAnnouncementModule : IAppModule
    {
        private readonly IRestAppModule _rest;
        private readonly ICacheModule _cache;
        private readonly AppPagesModule.AppPagesModule _pages;

        /// <summary>
        /// How long a fetched list is used without asking the server again.
        /// </summary>
        public static TimeSpan CacheExpiration { get; set; } = TimeSpan.FromMinutes(5);

        public IAppCoreContext Context { get; set; }

        public AppAnnouncementModule(IRestAppModule rest, ICacheModule cache, AppPagesModule.AppPagesModule pages)
        {
            _rest = rest;
            _cache = cache;
            _pages = pages;
        }

        /// <summary>
        /// Without bypassCache a list younger than CacheExpiration is reused; offline, the stored
        /// list stands in.
        /// </summary>
        public async Task<IEnumerable<Announcement>> FetchAnnouncements(string moduleId, bool bypassCache)
        {
            var channel = _pages.CurrentChannel;
            var operation = _cache.Get($"announcements_{moduleId}_ch_{channel}", async ct =>
            {
                var response = await _rest.Get($"/announcements/{moduleId}?channel={channel}");
                if (!response.Success)
                    throw new InvalidOperationException($"Annunci non disponibili ({response.StatusCode})", response.Exception);
                return response.ContentAs<List<Announcement>>();
            });
            var offline = TimeSpan.FromDays(EventsApp.Core.Globals.CacheOfflineTimeExpiration);
            // Example: with the default CacheExpiration of 5 minutes, a list cached 3 minutes ago
            // is returned without a request, while one cached 10 minutes ago is fetched again.
            var list = bypassCache ? await operation.TryGet(offline) : await operation.CacheOrGet(CacheExpiration, offline);
            // Sorting happens after the cache, so fresh and cached lists alike come back newest
            // first. Announcements with equal dates keep their incoming order, since
            // OrderByDescending is stable.
            return list.OrderByDescending(a => a.Date).ToList();
        }
    }
}
