// Stand-in for Droid/SL/DeviceHelper.cs: the device type of the Android head, and the browser
// cache clear done on the text screen's web views.
using EventsApp.Core;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class DeviceHelper : IDeviceHelper
    {
        public void ClearBrowserCache()
        {
            WebViews.ClearCookies();
            Screen.Notice("Browser cache and cookies cleared");
        }

        public string GetDeviceType()
        {
            return "ANDROID";
        }
    }
}
