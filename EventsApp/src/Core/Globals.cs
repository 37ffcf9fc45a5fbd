/*
 * Holds app-wide settings read from environment variables, each with a fallback used when the
 * variable is unset or empty. Properties with initializers read their variable once, when the type
 * is first used, and can be reassigned later. IdentityUrl and MindsphereUrl read theirs on every
 * access and otherwise fall back to the current AppServerUrl. The rest are fixed names and runtime
 * state shared across the app.
 */
using System;

namespace EventsApp.Core
{
    /// <summary>
    /// App-wide settings and state. Settings come from environment variables (EVENTSAPP_*); the
    /// Syncfusion licence key stays empty.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Treats an unset variable and an empty one alike and returns the fallback for both.
        /// </summary>
        static string setting(string name, string fallback = "")
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Both AppVersion and SACoreVersion start from this assembly version.
        /// </summary>
        static readonly string assemblyVersion = typeof(Globals).Assembly.GetName().Version.ToString();

        /// <summary>
        /// When unset, it points at a loopback server on port 5080.
        /// </summary>
        public static string AppServerUrl { get; set; } = setting("EVENTSAPP_SERVER_URL", "http://127.0.0.1:5080/");
        public static string GuestPSK { get; set; } = setting("EVENTSAPP_GUEST_PSK");
        /// <summary>"guest", "registration", "registration+guest"; anything else is the legacy mode.</summary>
        public static string AccessMode { get; set; } = setting("EVENTSAPP_ACCESS_MODE");
        public static string APIVersion { get; set; } = setting("EVENTSAPP_API_VERSION", "1");
        /// <summary>The sign-in services the web login providers open (default: the events server).</summary>
        public static string IdentityUrl => setting("EVENTSAPP_IDENTITY_URL", AppServerUrl);
        public static string MindsphereUrl => setting("EVENTSAPP_MINDSPHERE_URL", AppServerUrl);
        /// <summary>Class name of the additional login provider the login page uses instead of the default one.</summary>
        public static string LoginProvider { get; set; } = setting("EVENTSAPP_LOGIN_PROVIDER");

        public static string AppName { get; set; } = "EventsApp";
        public static string AppVersion { get; set; } = assemblyVersion;
        public static string SACoreVersion { get; set; } = assemblyVersion;
        public static string AppLanguage { get; set; }
        public static bool DeveloperMode { get; set; }
        public static string UserLanguageKey { get; } = "userlanguage";
        /// <summary>
        /// A single scheduler instance shared by the whole app.
        /// </summary>
        public static FairScheduler UIMainScheduler { get; } = new FairScheduler();
        public static int AvatarRequestSize { get; set; } = 200;
        /// <summary>Days a cached app page stays usable offline.</summary>
        public static int CacheOfflineTimeExpiration { get; set; } = 30;
        /// <summary>First port the internal web server tries on 127.0.0.1.</summary>
        public static int InternalServerPort { get; set; } = int.Parse(setting("EVENTSAPP_INTERNAL_PORT", "8080"));

        public static bool AndroidFullScreenSplash { get; set; }
        public static bool iOSFullScreenSplash { get; set; }
        public static bool SplashHeartbeat { get; set; }
        public static int AndroidAlertDialogStyleId { get; set; }
        public static string AppDefaultNotifMessage { get; set; } = "";

        /// <summary>Names of the config values holding the legacy guest credentials.</summary>
        public static string ExternalUser { get; } = "ExternalUser";
        public static string ExternalUserPwd { get; } = "ExternalUserPwd";

        /// <summary>
        /// The client id and redirect URI have built-in defaults; the secret is empty when unset.
        /// </summary>
        public static string SAIDENTITY_ClientId { get; set; } = setting("EVENTSAPP_SAIDENTITY_CLIENT_ID", "eventsapp");
        public static string SAIDENTITY_ClientSecret { get; set; } = setting("EVENTSAPP_SAIDENTITY_CLIENT_SECRET");
        public static string SAIDENTITY_RedirectUri { get; set; } = setting("EVENTSAPP_SAIDENTITY_REDIRECT_URI", "eventsapp://signin");

        /// <summary>
        /// Enabled only for the exact lowercase text "true"; "True" or "1" leave it off.
        /// </summary>
        public static bool SA4MS_EnableMindsphereLoginProvider { get; set; } = setting("EVENTSAPP_SA4MS_ENABLE") == "true";
        public static string SA4MS_AppTenant { get; set; } = setting("EVENTSAPP_SA4MS_TENANT");
        public static string SA4MS_AppInternalName { get; set; } = setting("EVENTSAPP_SA4MS_APP_NAME");
        public static string SA4MS_ClientId { get; set; } = setting("EVENTSAPP_MINDSPHERE_CLIENT_ID");
        public static string SA4MS_ClientSecret { get; set; } = setting("EVENTSAPP_MINDSPHERE_CLIENT_SECRET");
        public static string SA4MS_Region { get; set; } = setting("EVENTSAPP_SA4MS_REGION");

        public static string SyncfusionKey { get; } = "";
        /// <summary>
        /// These analytics and hub settings stay empty when their variables are unset.
        /// </summary>
        public static string GoogleAnalyticsMonitoringID { get; set; } = setting("EVENTSAPP_GA_ID");
        public static string GoogleAnalyticsMonitoringName { get; set; } = setting("EVENTSAPP_GA_NAME");
        public static string HockeyAppAndroidAppId { get; set; } = setting("EVENTSAPP_HOCKEYAPP_ANDROID_ID");
        public static string HockeyAppiOSAppId { get; set; } = setting("EVENTSAPP_HOCKEYAPP_IOS_ID");
        public static string HubName { get; set; } = setting("EVENTSAPP_HUB_NAME");
        public static string HubListenSharedAccessSignature { get; set; } = setting("EVENTSAPP_HUB_SAS");
    }
}
