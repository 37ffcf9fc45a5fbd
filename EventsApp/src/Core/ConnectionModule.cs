/*
 * Publishes the device's online state through a subject and shows an offline toast while the
 * device is offline. The subject starts with the current connectivity and receives each
 * connectivity-change event.
 */
using AppCore;
using AppCore.Interfaces;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Xam.Reactive.Concurrency;


namespace EventsApp.Core
{
    public class ConnectionModule : IAppModule
    {
        public IAppCoreContext Context { get; set; }

        public IAppCatalog Catalog { get; set; }
        
        public ISubject<bool> IsOnlineSubject;


        public ConnectionModule(IAppCoreContext context, IAppCatalog catalog)
        {
            Context = context;
            Catalog = catalog;

            // A BehaviorSubject replays its latest value to new subscribers, so the pipeline below
            // sees the initial state at once and shows the toast at construction if the device
            // starts offline.
            IsOnlineSubject = new BehaviorSubject<bool>(CrossConnectivity.Current.IsConnected);
            CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;

            // Each offline value starts a toast with unlimited duration on the dispatcher
            // scheduler. When the state changes, Switch disposes the previous inner observable,
            // which disposes the toast's handle; online maps to Never, which shows nothing.
            // DistinctUntilChanged stops repeated offline events from stacking toasts.
            IsOnlineSubject
                .DistinctUntilChanged()
                .Select(online => !online
                ? Observable.Create<Unit>(observer =>
                {
                return Acr.UserDialogs.UserDialogs.Instance.Toast(new Acr.UserDialogs.ToastConfig(Catalog.GetValue("ToastOffline"))
                {
                    Duration = TimeSpan.MaxValue
                });
                }).SubscribeOn(XamarinDispatcherScheduler.Current)
                : Observable.Never<Unit>())
                .Switch()
                .Subscribe();
        }

        void Current_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            IsOnlineSubject.OnNext(e.IsConnected);
        }
    }
}
