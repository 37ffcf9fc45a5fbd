// Stand-in for Plugin.GoogleAnalytics (package Plugin.GoogleAnalytics): records the configuration,
// the events and the views it is asked to send, and shows each on the screen.
using System.Collections.Generic;
using Xamarin.Forms.Platform.Text;

namespace Plugin.GoogleAnalytics
{
    public class GoogleAnalytics
    {
        public static GoogleAnalytics Current { get; } = new GoogleAnalytics();

        public TrackerConfig Config { get; } = new TrackerConfig();

        public Tracker Tracker { get; }

        GoogleAnalytics()
        {
            Tracker = new Tracker(Config);
        }

        public void InitTracker()
        {
            Tracker.Started = true;
            Screen.Notice($"Analytics: tracker {Config.TrackingId} for {Config.AppName} {Config.AppVersion}");
        }
    }

    public class TrackerConfig
    {
        public string TrackingId { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }
    }

    public class Tracker
    {
        readonly TrackerConfig config;

        internal Tracker(TrackerConfig config)
        {
            this.config = config;
        }

        internal bool Started { get; set; }

        /// <summary>Every hit asked for, in order ("event|category|action|label" or "view|name").</summary>
        public List<string> Hits { get; } = new List<string>();

        public void SendEvent(string category, string action, string label)
        {
            Record($"event|{category}|{action}|{label}");
        }

        public void SendView(string screenName)
        {
            Record($"view|{screenName}");
        }

        /// <summary>
        /// In this stub a hit only goes into Hits and onto the screen, whether or not InitTracker
        /// ran; the real plugin sends its hits to Google Analytics.
        /// </summary>
        void Record(string hit)
        {
            Hits.Add(hit);
            Screen.Notice(Started ? $"Analytics {config.TrackingId}: {hit}" : $"Analytics (no tracker started): {hit}");
        }
    }
}
