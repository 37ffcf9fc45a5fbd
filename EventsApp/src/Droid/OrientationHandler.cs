using Android.App;
using Android.Content.PM;
using EventsApp.Core;
using EventsApp.Droid;
using Application = Android.App.Application;

[assembly:Xamarin.Forms.Dependency(typeof(OrientationHandler))]
namespace EventsApp.Droid
{
    public class OrientationHandler : BaseDependecyImplementation, IOrientationHandler
    {
        /// <summary>
        /// Allow the app to rotate with the device
        /// </summary>
        public void AllowLandscape()
        {
            // FullUser follows the sensor but still respects the user's rotation lock.
            GetActivity().RequestedOrientation = ScreenOrientation.FullUser;
        }

        /// <summary>
        /// Force the orientation into portrait mode
        /// </summary>
        public void ForcePortrait()
        {
            GetActivity().RequestedOrientation = ScreenOrientation.Portrait;
        }
    }

    /// <summary>
    /// Base for dependency implementations that need the current activity.
    /// </summary>
    public class BaseDependecyImplementation
    {
        public Activity GetActivity()
        {
            // Casts the Forms context, the activity passed to Forms.Init, to an activity.
            var activity = (Activity)Xamarin.Forms.Forms.Context;
            return activity;
        }
    }
}
