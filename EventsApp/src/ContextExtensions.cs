/*
 * Gets the current culture for a context by resolving the NavigationPages module and asking it for
 * the channel's culture.
 */
using AppCore;
using System.Globalization;
using AppCore.Interfaces;
using EventsApp.Core;

namespace EventsApp
{
    public static class ContextExtensions
    {
        public static CultureInfo GetCurrentCultureInfo(this IAppCoreContext context)
        {
            return context.ResolveModule<NavigationPages>().GetCultureInfoForChannel();
        }
    }
}
