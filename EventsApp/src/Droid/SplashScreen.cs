/*
 * Launcher activity shown with the splash theme. Once its window is attached, it records the
 * display cutout insets, then starts MainActivity with a fade. A task completion source links the
 * attach step to the wait that begins in OnResume. NoHistory keeps the splash out of the back
 * stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace EventsApp.Droid
{
    [Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher",
        Theme = "@style/Theme.Splash", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
        NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SplashScreen : AppCompatActivity
    {
        TaskCompletionSource<Unit> initialization = new TaskCompletionSource<Unit>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var view = Window;
        }
        protected override void OnResume()
        {
            base.OnResume();
            Task.Run(async () =>
            {
                // The wait runs on a background thread until OnAttachedToWindow has finished, so
                // Measures holds the cutout values before MainActivity starts. Starting the
                // activity is then sent back to the UI thread.
                await initialization.Task;
                RunOnUiThread(() =>
                {
                    StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)));
                    OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
                });
            });
        }
        public override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            try
            {
                // With no display cutout, or if reading the insets throws, the Measures cutout
                // values are left unchanged.
                var cutOut = Window?.DecorView?.RootWindowInsets?.DisplayCutout;
                if (cutOut != null)
                {
                    Measures.TopCutOutPixel = cutOut.SafeInsetTop;
                    Measures.BottomCutOutPixel = cutOut.SafeInsetBottom;
                }
            }
            catch
            {
            }
            // Unlike SetResult, TrySetResult does not throw if the window is attached again after
            // the task has completed.
            initialization.TrySetResult(Unit.Default);
        }
        protected override void OnPause()
        {
            base.OnPause();
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
