/*
 * Relays two realtime hub events into observables. Init registers handlers that push each
 * PageUpdated id and each Notification into synchronized subjects, and the public methods expose
 * those subjects. Subscribers see only events pushed after they subscribe, because the subjects
 * keep no history. Init must run before any event can reach them.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using AppCore.Interfaces;
using Hubs;
using Microsoft.AspNetCore.SignalR.Client;

namespace AppPagesModule
{
    /// <summary>
    /// Live events of the realtime hub: "PageUpdated"(pageId) and "Notification"(Notification).
    /// </summary>
    public class NotificationModule : IAppModule, ISignalRHubInstance
    {
        private readonly ISubject<string> _pageUpdated = Subject.Synchronize(new Subject<string>());
        private readonly ISubject<Notification> _notifications = Subject.Synchronize(new Subject<Notification>());

        public IAppCoreContext Context { get; set; }

        public void Init(SignalrHubModule caller)
        {
            var hub = caller["RealtimeHub"];
            hub.On<string>("PageUpdated", pageId => _pageUpdated.OnNext(pageId));
            hub.On<Notification>("Notification", notification => _notifications.OnNext(notification));
        }

        /// <summary>
        /// Ids of the pages the server changed.
        /// </summary>
        public IObservable<string> PageUpdated() => _pageUpdated.AsObservable();

        /// <summary>
        /// Filters the shared stream to one page and drops the id, so a subscriber only learns that
        /// its page changed.
        /// </summary>
        public IObservable<Unit> PageUpdated(string pageId) => _pageUpdated.Where(id => id == pageId).Select(_ => Unit.Default);

        public IObservable<Notification> Notifications() => _notifications.AsObservable();
    }
}
