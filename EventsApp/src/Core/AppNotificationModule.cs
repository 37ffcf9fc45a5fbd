/*
 * Fetches the current channel's stored notifications over REST, then merges in each live
 * notification as a one-item list. Subscribers therefore get batches of Notification in arrival
 * order. Marking all as read posts to the REST endpoint for the same channel and reports whether
 * it succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using AppPagesModule;

namespace EventsApp.Core
{
    /// <summary>
    /// The notification inbox: the stored notifications of the current channel, then each one the
    /// hub pushes.
    /// </summary>
    public class AppNotificationModule : IAppModule
    {
        private readonly IRestAppModule _rest;
        private readonly NotificationModule _live;
        private readonly AppPagesModule.AppPagesModule _pages;

        public IAppCoreContext Context { get; set; }

        public AppNotificationModule(IRestAppModule rest, NotificationModule live, AppPagesModule.AppPagesModule pages)
        {
            _rest = rest;
            _live = live;
            _pages = pages;
        }

        public IObservable<IEnumerable<Notification>> GetNotifications()
        {
            // FromAsync defers the request until subscription, so each subscriber triggers its own
            // GET.
            var stored = Observable.FromAsync(async () =>
            {
                var response = await _rest.Get($"/notifications?channel={_pages.CurrentChannel}");
                // A failed request yields an empty list rather than an error, so the merged stream
                // goes on with live notifications.
                return response.Success ? response.ContentAs<List<Notification>>() : new List<Notification>();
            });
            return stored.Select(list => (IEnumerable<Notification>)list)
                .Merge(_live.Notifications().Select(n => (IEnumerable<Notification>)new[] { n }));
        }

        public async Task<bool> SetAllNotificationsRead()
        {
            var response = await _rest.Post($"/notifications/read?channel={_pages.CurrentChannel}", "{}");
            return response.Success;
        }
    }
}
