/*
 * Contract that reports a device type as a string and clears the browser cache.
 */
namespace EventsApp.Core
{
    public interface IDeviceHelper
    {
        string GetDeviceType();
        void ClearBrowserCache();
    }
}
