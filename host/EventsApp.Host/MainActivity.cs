using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using AppCore;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.Devices;
using NLog;
using NLog.Config;
using NLog.Targets;
using Syncfusion.Licensing;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Host
{
    /// <summary>
    /// Droid/MainActivity's part on this machine, in its order: OnCreate builds the App once per
    /// process; OnPause/OnResume are the activity leaving and coming back (OnResume follows the
    /// routeTo a notification tap brought through OnNewIntent). Left out, being Android's own: the
    /// tab/toolbar layouts, the Android plugin inits (Popup, CarouselView, CachedImage, Maps,
    /// Essentials, UserDialogs: they take the activity), the status bar, the font scale, the display
    /// metrics and the alert dialog style.
    /// </summary>
    public static class MainActivity
    {
        private static App app;
        private static readonly Dictionary<string, string> intentExtras = new Dictionary<string, string>();

        public static async Task<App> OnCreate()
        {
            if (app != null)
            {
                return app;
            }

            EnableNLogConsole();

            SyncfusionLicenseProvider.RegisterLicense(Globals.SyncfusionKey);

            var assembly = typeof(MainActivity).Assembly;
            Globals.AppName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "";
            try
            {
                Globals.AppVersion = assembly.GetName().Version.ToString();
                Globals.SACoreVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            }
            catch
            {
            }

            DynamicList.DefaultCachingStrategy = ListViewCachingStrategy.RecycleElement;

            Device.SetFlags(new[] { "CollectionView_Experimental" });

            Platform.Init();

            var c = new AppCore.DefaultAppCoreBootstrapper(Globals.AppServerUrl);

            AppPagesModule.AppPagesModule.CacheExpirationResetPoint = DateTime.Now;
            c.EnableAndroidDefaultModules("appcore", Newtonsoft.Json.DateTimeZoneHandling.Utc, Newtonsoft.Json.DateFormatHandling.IsoDateFormat)
                    .Register<IFontOpener, FontOpener>()
                    .Register<AppCore.Interfaces.IHttpClientHandlerFactory, EventsApp.Droid.HttpClientHandlerFactory>();

            // A tap on a shown notification brings its extras here, as its PendingIntent does to
            // the Android activity.
            NotificationService.ContentIntent = extras =>
            {
                OnNewIntent(extras);
                OnResume();
            };
            // What a person does on the phone, from the text screen: leave the app, come back to
            // it, tap the notification shown last.
            Screen.Phone["leave"] = () =>
            {
                OnPause().GetAwaiter().GetResult();
                Screen.Notice("The app is in the background");
            };
            Screen.Phone["return"] = () =>
            {
                OnResume().GetAwaiter().GetResult();
                Screen.Notice("The app is back");
            };
            Screen.Phone["notification"] = () => Nostromo.Container.Default.Resolve<NotificationService>().OpenNotification();

            app = await Platform.Invoke(() => new App(c, new[] { typeof(NotificationService).Assembly }));
            await Platform.Invoke(() =>
            {
                // The activity's first start and resume: the App starts, then a routeTo the
                // launching intent carries is followed.
                app.SendStart();
                CheckNotificationNavigation();
                return Task.CompletedTask;
            });
            return app;
        }

        public static void OnNewIntent(IDictionary<string, string> extras)
        {
            lock (intentExtras)
            {
                foreach (var extra in extras)
                {
                    intentExtras[extra.Key] = extra.Value;
                }
            }
        }

        /// <summary>routeTo is removed once it has been used, so a later resume does not navigate to the same place again.</summary>
        private static void CheckNotificationNavigation()
        {
            string s;
            lock (intentExtras)
            {
                if (!intentExtras.TryGetValue("routeTo", out s) || string.IsNullOrWhiteSpace(s))
                {
                    return;
                }
                intentExtras.Remove("routeTo");
            }
            NavigationPages.SetNavigationWithRoute(s);
        }

        /// <summary>The activity leaves the screen: the App sleeps (on the UI thread).</summary>
        public static Task OnPause()
        {
            return Platform.Invoke(() =>
            {
                app.SendSleep();
                return Task.CompletedTask;
            });
        }

        /// <summary>The activity comes back: the App resumes, then follows a routeTo it was brought.</summary>
        public static Task OnResume()
        {
            return Platform.Invoke(() =>
            {
                app.SendResume();
                CheckNotificationNavigation();
                return Task.CompletedTask;
            });
        }

        public static void EnableNLogConsole()
        {
            var config = new LoggingConfiguration();
            var consoleTarget = new ConsoleTarget() { Layout = @"${date:format=HH\:mm\:ss} ${logger} ${message}" };
            config.AddTarget("console", consoleTarget);
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, consoleTarget));
            LogManager.Configuration = config;
        }
    }
}
