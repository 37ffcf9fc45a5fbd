/*
 * Keeps one app-wide core context in a settable static property.
 */
using AppCore.Interfaces;

namespace EventsApp
{
    public static class ViewModelLocator
    {
        public static IAppCoreContext Context { get; set; }
    }
}
