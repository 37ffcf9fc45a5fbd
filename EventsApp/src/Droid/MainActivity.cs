/*
 * Hosts the Xamarin.Forms application on Android. The first creation sets up logging, the licence,
 * app name and version, Forms and its plugins, and the service container; it also fixes the font
 * scale at 1, measures the display and creates the App, which is kept in a static field. Later
 * creations reuse that App, re-running only platform initialisation. The status bar colour follows
 * an observable on App, and that subscription is released on destroy or dispose. Notification
 * routes arrive as intent extras and are handled in OnResume, and one callback can be attached to
 * a StartActivityForResult call.
 */
using Acr.UserDialogs;
using AppCore;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.SL;
using FFImageLoading;
using FFImageLoading.Forms.Platform;
using Plugin.Permissions;
using Syncfusion.Licensing;
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Plugin.CurrentActivity;
using Xamarin;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;
using NLog.Targets;
using NLog.Config;
using NLog;
using System.Reflection;
using Xamarin.Forms.Platform.Android;

namespace EventsApp.Droid
{
    [Activity(Label = "@string/app_name", NoHistory = false, LaunchMode = LaunchMode.SingleTask,
        Icon = "@mipmap/ic_launcher",
        Theme = "@style/MyTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// The field is shared across activity instances in the process, so a recreated activity
        /// reuses the existing App instead of building a new one.
        /// </summary>
        private static App app;
        /// <summary>
        /// Holds the status bar colour subscription, which is disposed in both OnDestroy and
        /// Dispose.
        /// </summary>
        IDisposable disp;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // This is the short path for a recreated activity: the base class and platform plugins
            // still need this new Activity, but logging, licence, bootstrapper and App are already
            // set up.
            if (app != null)
            {
                base.OnCreate(savedInstanceState);
                Rg.Plugins.Popup.Popup.Init(this, savedInstanceState);
                Xamarin.Essentials.Platform.Init(this, savedInstanceState);
                Xamarin.Forms.Forms.Init(this, savedInstanceState);
                FormsMaps.Init(this, savedInstanceState);
                // Exceptions thrown while a colour is applied are ignored.
                disp = App.StatusBarColor.Subscribe(x =>
                {
                    try
                    {
                        StatusBarColor = x;
                    }
                    catch (Exception)
                    { }
                });

                LoadApplication(app);

                return;
            }

            EnableNLogConsole();

            // These must be set before base.OnCreate so Forms uses these layouts for the tab bar
            // and toolbar.
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;

            SyncfusionLicenseProvider.RegisterLicense(Globals.SyncfusionKey);

            PackageManager PM = PackageManager;
            Android.Content.PM.PackageInfo pInfo = PM.GetPackageInfo(PackageName, 0);
            Globals.AppName = Resources.GetText(Resources.GetIdentifier("app_name", "string", PackageName))?.ToString() ?? "";

            // LongVersionCode is only available on newer API levels; if reading it throws, the
            // second attempt uses VersionCode. For example, VersionName 2.1 with code 45 gives
            // "2.1.45". If both attempts fail, the version fields keep their earlier values.
            try
            {
                Globals.AppVersion = $"{pInfo.VersionName}.{pInfo.LongVersionCode}";
                Globals.SACoreVersion = GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            }
            catch
            {
                try
                {
                    Globals.AppVersion = $"{pInfo.VersionName}.{pInfo.VersionCode}";
                    Globals.SACoreVersion = GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                }
                catch
                {
                }
            }

            DynamicList.DefaultCachingStrategy = ListViewCachingStrategy.RecycleElement;

            base.OnCreate(savedInstanceState);
            Rg.Plugins.Popup.Popup.Init(this, savedInstanceState);


            // Forms flags must be set before Forms.Init for them to take effect.
            Forms.SetFlags("CollectionView_Experimental");

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            CarouselView.FormsPlugin.Android.CarouselViewRenderer.Init();

            CachedImageRenderer.Init(false);

            FormsMaps.Init(this, savedInstanceState);

            var c = new AppCore.DefaultAppCoreBootstrapper(Globals.AppServerUrl);

            AppPagesModule.AppPagesModule.CacheExpirationResetPoint = DateTime.Now;
            c.EnableAndroidDefaultModules("appcore", Newtonsoft.Json.DateTimeZoneHandling.Utc, Newtonsoft.Json.DateFormatHandling.IsoDateFormat)
                    .Register<IFontOpener, AndroidFontOpener>()
                    .Register<AppCore.Interfaces.IHttpClientHandlerFactory, HttpClientHandlerFactory>();

            // Dialogs look up the activity lazily through CrossCurrentActivity, so they target
            // whichever activity is current when a dialog is shown.
            UserDialogs.Init(() => { return CrossCurrentActivity.Current.Activity; });

            disp = App.StatusBarColor.Subscribe(x =>
            {
                try
                {
                    StatusBarColor = x;
                }
                catch (Exception)
                { }
            });

            // Font scale is forced to 1.0 and scaled density recomputed to match, so text sizes
            // ignore the system font size setting. At density 2.75, scaled density becomes 2.75
            // whatever text size the user chose.
            var config = Android.Content.Res.Resources.System.Configuration;
            config.FontScale = 1.0f;
            DisplayMetrics metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(metrics);
            metrics.ScaledDensity = config.FontScale * metrics.Density;
            BaseContext.Resources.UpdateConfiguration(config, metrics);

            // Measures is filled before the App is constructed.
            MeasureDisplay();

            // The App receives the bootstrapper and this assembly, and is stored in the static
            // field that later OnCreate calls check.
            LoadApplication(app = new App(c, new[] { typeof(MainActivity).Assembly }));

            Globals.AndroidAlertDialogStyleId = Resource.Style.MyAlertDialogStyle;
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // With SingleTask launch mode, a new launch comes here instead of creating a new
            // activity. Copying its extras into the current Intent lets OnResume find a routeTo
            // value.
            Intent.PutExtras(intent);
        }

        private void CheckNotificationNavigation()
        {
            // A non-blank routeTo extra triggers navigation once. It is removed first, so the next
            // resume does not navigate again.
            var s = Intent?.Extras?.GetString("routeTo");
            if (!string.IsNullOrWhiteSpace(s))
            {
                Intent.RemoveExtra("routeTo");
                NavigationPages.SetNavigationWithRoute(s);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            CheckNotificationNavigation();
        }

        /// <summary>
        /// Fills Measures with the display size in pixels and in density-independent units, found
        /// by dividing pixels by density: 1080 px at density 2.75 gives about 392.7. It also
        /// records status bar, system navigation bar and action bar heights. If anything throws,
        /// the values after that point stay unset.
        /// </summary>
        private void MeasureDisplay()
        {
            try
            {
                DisplayMetrics metrics = new DisplayMetrics();
                WindowManager.DefaultDisplay.GetMetrics(metrics);

                Measures.Density = metrics.Density;
                Measures.DisplayWidth_Dpi = metrics.WidthPixels / Measures.Density;
                Measures.DisplayHeight_Dpi = metrics.HeightPixels / Measures.Density;
                Measures.DisplayWidth_Pixel = metrics.WidthPixels;
                Measures.DisplayHeight_Pixel = metrics.HeightPixels;

                int resourceId = Resources.GetIdentifier("status_bar_height", "dimen", "android");
                // GetIdentifier returns 0 when the platform has no such resource.
                if (resourceId > 0)
                {
                    Measures.StatusBarHeight = Resources.GetDimensionPixelSize(resourceId) / Measures.Density;
                }

                resourceId = Resources.GetIdentifier("navigation_bar_height", "dimen", "android");
                // The navigation bar height is recorded only when the platform reports that an
                // on-screen navigation bar is shown.
                if (resourceId > 0 && hasNavBar())
                    Measures.AndroidNavigationButtonBarHeight = Resources.GetDimensionPixelSize(resourceId) / Measures.Density;                

                var typedValue = Theme.ObtainStyledAttributes(new int[]
                {
#pragma warning disable CS0612
                    Android.Resource.Attribute.ActionBarSize
#pragma warning restore CS0612
                });
                // GetDimension returns pixels, or 0 if the attribute is missing, so the value is
                // divided by the same density. The typed array is recycled once read.
                Measures.AppNavigationBarHeight = typedValue.GetDimension(0, 0) / Measures.Density;
                typedValue.Recycle();
            }
            catch (Exception e)
            { }
        }

        /// <summary>
        /// Returns true only if the config_showNavigationBar system resource exists and is true.
        /// </summary>
        bool hasNavBar()
        {
            int id = Resources.GetIdentifier("config_showNavigationBar", "bool", "android");
            return id > 0 && Resources.GetBoolean(id);
        }

        /// <summary>
        /// At every trim level, clears the image loader's memory cache and forces a full blocking
        /// garbage collection before the base handling runs.
        /// </summary>
        public override void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
            ImageService.Instance.InvalidateMemoryCache();

            System.GC.Collect(System.GC.MaxGeneration, System.GCCollectionMode.Forced);

            base.OnTrimMemory(level);
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            // Each configuration change re-applies the same font scale fix as OnCreate.
            var config = Android.Content.Res.Resources.System.Configuration;
            config.FontScale = 1.0f;
            DisplayMetrics metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(metrics);
            metrics.ScaledDensity = config.FontScale * metrics.Density;
            BaseContext.Resources.UpdateConfiguration(config, metrics);
        }

        Color statusBarColor = Color.Transparent;
        /// <summary>
        /// The setter ignores a repeated value. On API 21 and later, it updates window flags, the
        /// bar colour and the status bar icon style.
        /// </summary>
        public Color StatusBarColor
        {
            get { return statusBarColor; }
            set
            {
                if (statusBarColor == value)
                {
                    return;
                }

                statusBarColor = value;

                if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
                {
                    var androidColor = statusBarColor.ToAndroid();
                    bool isTransparent = statusBarColor == Color.Transparent;
                    // Transparent makes the status bar translucent and lets content extend under
                    // it; any other colour clears both flags.
                    if (isTransparent)
                    {
                        Window.AddFlags(WindowManagerFlags.TranslucentStatus);
                        Window.AddFlags(WindowManagerFlags.LayoutNoLimits);
                    }
                    else
                    {
                        Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                        Window.ClearFlags(WindowManagerFlags.LayoutNoLimits);
                    }
                    Window.SetStatusBarColor(androidColor);

                    if (!isTransparent)
                    {
                        // Black lets the layout extend without limits and stops fitting to system
                        // windows; any other opaque colour makes the decor view fit within system
                        // windows.
                        bool isBlack = statusBarColor == Color.Black;
                        if (!isBlack)
                            Window.DecorView.SetFitsSystemWindows(true);
                        else
                        {
                            Window.DecorView.SetFitsSystemWindows(false);
                            Window.AddFlags(WindowManagerFlags.LayoutNoLimits);
                        }

                    }

                    // A dark colour clears LightStatusBar, giving light icons; a light colour sets
                    // it, giving dark icons. Transparent has zero RGB, so it counts as dark.
                    if (isColorDark(androidColor))
                    {
                        Window.DecorView.SystemUiVisibility = Window.DecorView.SystemUiVisibility & ~StatusBarVisibility.LightStatusBar;
                    }
                    else
                    {
                        Window.DecorView.SystemUiVisibility = Window.DecorView.SystemUiVisibility | StatusBarVisibility.LightStatusBar;
                    }
                }
            }
        }

        public bool isColorDark(Android.Graphics.Color color)
        {
            // Darkness is one minus the weighted brightness: white gives 0, which is light, and
            // pure red gives 1 - 0.299 = 0.701, which is dark.
            double darkness = 1 - (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
            if (darkness < 0.5)
            {
                return false; // It's a light color
            }
            else
            {
                return true; // It's a dark color
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Permission results are passed to both Xamarin.Essentials and the permissions plugin,
            // so each can complete its own pending requests.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public static void EnableNLogConsole()
        {
            var config = new LoggingConfiguration();


            // Sends every logger's Debug-and-above messages to the console, each prefixed with the
            // time and logger name. This replaces any existing NLog configuration.
            var consoleTarget = new ConsoleTarget() { Layout = @"${date:format=HH\:mm\:ss} ${logger} ${message}" };
            config.AddTarget("console", consoleTarget);
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, consoleTarget));
            NLog.LogManager.Configuration = config;
        }

        /// <summary>
        /// Only one callback is kept, so a second call before a result arrives replaces the first.
        /// It is invoked for the next result whatever its request code, then cleared.
        /// </summary>
        private Action<int, Result, Intent> _resultCallback;
        public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> resultCallback)
        {
            _resultCallback = resultCallback;
            StartActivityForResult(intent, requestCode);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (_resultCallback != null)
            {
                _resultCallback(requestCode, resultCode, data);
                _resultCallback = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The subscription is also released in OnDestroy; setting it to null makes a
                // second release do nothing.
                disp?.Dispose();
                disp = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnDestroy()
        {
            disp?.Dispose();
            disp = null;
            base.OnDestroy();
        }
    }
}
