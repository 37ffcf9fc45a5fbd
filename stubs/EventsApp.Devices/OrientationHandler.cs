// Stand-in for Droid/OrientationHandler.cs (the activity's requested orientation): the text screen
// keeps the orientation asked for and shows it.
using EventsApp.Core;
using EventsApp.Devices;
using Xamarin.Forms.Platform.Text;

[assembly: Xamarin.Forms.Dependency(typeof(OrientationHandler))]
namespace EventsApp.Devices
{
    public class OrientationHandler : IOrientationHandler
    {
        /// <summary>True while the screen may turn to landscape; the app starts in portrait.</summary>
        public static bool LandscapeAllowed { get; private set; }

        public void AllowLandscape()
        {
            LandscapeAllowed = true;
            Screen.Notice("Screen may turn to landscape");
        }

        public void ForcePortrait()
        {
            LandscapeAllowed = false;
            Screen.Notice("Screen held in portrait");
        }
    }
}
