/*
 * Forwards analytics calls to the Google Analytics plugin's current tracker, sending event
 * category, action and description or a view name unchanged.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Plugin.GoogleAnalytics;
using EventsApp.Core;
using Nostromo;

namespace EventsApp
{
    /// <summary>
    /// Marked for registration with the Nostromo dependency attribute so callers can resolve it
    /// through IAnalyticsService.
    /// </summary>
    [Nostromo.Dependency]
    public class AnalyticsService : IAnalyticsService
    {
        public void TrackEvent(string eventCategory, string eventAction, string eventDescription)
        {
            GoogleAnalytics.Current.Tracker.SendEvent(eventCategory, eventAction, eventDescription);
        }

        public void TrackView(string viewName)
        {
            GoogleAnalytics.Current.Tracker.SendView(viewName);
        }
    }
}
