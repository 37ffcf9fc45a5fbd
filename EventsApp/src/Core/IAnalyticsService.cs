/*
 * Records screen views and categorized events for analytics.
 */
namespace EventsApp.Core
{
    public interface IAnalyticsService
    {
        void TrackView(string viewName);
        void TrackEvent(string eventCategory, string eventAction, string eventDescription);
    }
}
