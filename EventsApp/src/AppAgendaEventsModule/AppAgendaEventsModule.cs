/*
 * Reads an agenda module's events and a user's booked event ids through the shared cache, and
 * books or unbooks events through the REST module. Both reads go through one cache helper, keyed
 * so that each module, channel or user has its own entry. Both writes then clear every cached
 * bookings list, so the next bookings read fetches again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Caching;
using EventsWS;

namespace AppAgendaEventsModule
{
    /// <summary>
    /// An agenda module's events and the events a user booked.
    /// </summary>
    public class AppAgendaEventsModule : IAppModule
    {
        private readonly IRestAppModule _rest;
        private readonly ICacheModule _cache;
        private readonly AppPagesModule.AppPagesModule _pages;

        public IAppCoreContext Context { get; set; }

        public AppAgendaEventsModule(IRestAppModule rest, ICacheModule cache, AppPagesModule.AppPagesModule pages)
        {
            _rest = rest;
            _cache = cache;
            _pages = pages;
        }

        public async Task<IEnumerable<AgendaEvent>> FetchAgendaEvents(string moduleId)
        {
            // The channel is in both the cache key and the query, so each channel keeps its own
            // list. A null channel becomes an empty segment, for example "agenda_7_ch_".
            var channel = _pages.CurrentChannel;
            return await fetch<List<AgendaEvent>>($"agenda_{moduleId}_ch_{channel}", $"/agenda/{moduleId}/events?channel={channel}");
        }

        /// <summary>
        /// Ids of the events the user booked.
        /// </summary>
        public async Task<IEnumerable<string>> FetchBookingEvents(string userId)
        {
            return await fetch<List<string>>($"agenda_bookings_{userId}", $"/agenda/bookings/{userId}");
        }

        public async Task<bool> BookEvent(string eventId)
        {
            var response = await _rest.Post($"/agenda/book/{eventId}", "{}");
            // The wildcard clears the cached bookings of every user, because the booking user is
            // not known here. It runs whether or not the request succeeded.
            await _cache.InvalidateCacheFor("agenda_bookings_*");
            return response.Success;
        }

        public async Task<bool> UnbookEvent(string eventId)
        {
            var response = await _rest.Delete($"/agenda/book/{eventId}");
            await _cache.InvalidateCacheFor("agenda_bookings_*");
            return response.Success;
        }

        /// <summary>
        /// From the server; the stored copy stands in only when it cannot be reached.
        /// </summary>
        private Task<T> fetch<T>(string key, string url) where T : class
        {
            return _cache.Get(key, async ct =>
            {
                var response = await _rest.Get(url);
                // A failed response becomes an exception that carries the URL, the status code and
                // any transport exception, so no empty content is returned as data.
                if (!response.Success)
                    throw new InvalidOperationException($"{url}: {response.StatusCode}", response.Exception);
                return response.ContentAs<T>();
            }).TryGet(TimeSpan.FromDays(EventsApp.Core.Globals.CacheOfflineTimeExpiration));
        }
    }
}
