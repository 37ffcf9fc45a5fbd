/*
 * Bootstrapper extension that registers NavigationPages and returns the same bootstrapper so setup
 * calls can be chained.
 */
using AppCore;
using AppCore.Interfaces;

namespace EventsApp.Core
{

    public static class NavigationPagesModuleInitializer
    {
        public static IAppCoreBootstrapper EnableNavigationPages(this IAppCoreBootstrapper bootstrapper)
        {
            bootstrapper.Register<NavigationPages>();
            return bootstrapper;
        }
    }
}
