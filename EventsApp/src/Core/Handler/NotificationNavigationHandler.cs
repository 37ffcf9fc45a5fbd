using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using AppCore.Interfaces;
using AppCore.Logging;
using Nostromo;
using Nostromo.Interfaces;
using Xam.Reactive.Concurrency;

namespace EventsApp.Core.Handler
{
    /// <summary>
    /// Opens the route a push notification carries (NavigationPages.SetNavigationWithRoute):
    /// "notification" opens the inbox, anything else is navigated to. Routes wait until
    /// CanHandleNotification says the home page is root; one that came earlier is taken then.
    /// </summary>
    public class NotificationNavigationHandler : IAppModule
    {
        private readonly NavigationPages _pages;
        private readonly ILog _logger = LogProvider.GetCurrentClassLogger();
        private IDisposable _subscription;

        public IAppCoreContext Context { get; set; }

        public IPageNavigator Navigator { get; set; }

        public NotificationNavigationHandler(NavigationPages pages)
        {
            _pages = pages;
        }

        public void CanHandleNotification()
        {
            if (_subscription != null)
                return;

            _subscription = _pages.GetObsNotificationNavigation()
                .ObserveOn(XamarinDispatcherScheduler.Current)
                .Select(route => Observable.FromAsync(() => Handle(route)))
                .Concat()
                .Subscribe();
        }

        private async Task Handle(string route)
        {
            // Cleared first, so the same route sent again is handled again.
            _pages.ResetNavigation();
            try
            {
                if (route == NavigationPages.NOTIFICATION_NAVIGATION_DEFAULT)
                    await Navigator.PushAsync(Build.ViewModel(() => new NotificationPageViewModel(Context)));
                else
                    await _pages.NavigatePage(route, Navigator);
            }
            catch (Exception e)
            {
                _logger.ErrorException("notification route " + route, e);
            }
        }
    }
}
