/*
 * Adds one bootstrapper extension method per module. Each registers a single type and returns the
 * bootstrapper, so the calls can be chained. Only the cache module is registered against an
 * interface; the others are registered as their concrete class. This matches the constructors that
 * take ICacheModule and the concrete AppPagesModule.
 */
using AppCore.Interfaces;

namespace AppCore
{
    // The Enable* calls of App.xaml.cs (imported there with "using static"); pattern:
    // DeferredAppContentModuleInitializer.

    public static class CacheModuleInitializer
    {
        public static IAppCoreBootstrapper EnableCacheModule(this IAppCoreBootstrapper bootstrapper)
        {
            // Registered by interface, because the agenda, announcement, config and booking
            // modules ask for ICacheModule rather than CacheModule.
            return bootstrapper.Register<Caching.ICacheModule, Caching.CacheModule>();
        }
    }

    public static class AppPagesModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppPages(this IAppCoreBootstrapper bootstrapper)
        {
            // AppPagesModule is registered as its own class, because the agenda, announcement,
            // config and booking modules take it directly for its CurrentChannel.
            return bootstrapper.Register<global::AppPagesModule.AppPagesModule>();
        }
    }

    public static class AppConfigModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppConfig(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper.Register<global::AppConfig.AppConfigModule>();
        }
    }

    public static class AppAgendaEventModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppAgendaEvents(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper.Register<global::AppAgendaEventsModule.AppAgendaEventsModule>();
        }
    }

    public static class AppAnnouncementModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppAnnouncements(this IAppCoreBootstrapper bootstrapper)
        {
            return bootstrapper.Register<global::AppAnnouncementsModule.AppAnnouncementModule>();
        }
    }

    public static class AppBookingModuleInitializer
    {
        public static IAppCoreBootstrapper EnableAppBooking(this IAppCoreBootstrapper bootstrapper)
        {
            // The booking module lives in the AppPagesModule namespace, although its call has its
            // own name here.
            return bootstrapper.Register<global::AppPagesModule.AppBookingModule>();
        }
    }
}
