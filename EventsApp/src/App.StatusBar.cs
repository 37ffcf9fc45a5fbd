/*
 * Holds the App's shared static status bar state: the current color, an observable stream of color
 * changes, a white default, color overrides per page type, an iOS bar height and a foreground
 * flag.
 */
using System;
using AppCore.Interfaces;
using EventsApp.Core.Interfaces;
using Nostromo.Interfaces;
using Xamarin.Forms;

namespace EventsApp
{
    public partial class App : Application, IPageNavigator, IApplicationStatusModule, IAppModule, IColorModule, IFontModule
    {
        public static Color StatusBarColorCurrent { get; private set; } = Color.Transparent;
        /// <summary>
        /// BehaviorSubject hands each new subscriber the latest color at once, starting with
        /// Transparent.
        /// </summary>
        public static System.Reactive.Subjects.BehaviorSubject<Color> StatusBarColor { get; private set; } = new System.Reactive.Subjects.BehaviorSubject<Color>(Color.Transparent);
        public static Color StatusBarDefaultColor { get; } = Color.White;
        /// <summary>
        /// Lookups match the exact page Type only, not subclasses of these pages.
        /// </summary>
        public static System.Collections.Generic.Dictionary<Type, Color> StatusBarColorPerPageType = new System.Collections.Generic.Dictionary<Type, Color>
        {
            { typeof(SyncPage), Color.Transparent },
            { typeof(VideoPage), Color.Black },
            { typeof(GalleryCarouselPage), Color.Black },
        };
        public static double iOSStatusBarH = 0;

        static bool s_applicationStateForground = false;
    }
}
