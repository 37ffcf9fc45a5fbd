/*
 * Android implementation of IDeviceHelper. It clears WebView cache and cookies and reports the
 * device type "ANDROID".
 */
using Android.App;
using Android.Webkit;
using Nostromo;
using EventsApp.Core;

namespace EventsApp.Droid.SL
{
    [DependencyAttribute]
    public class DeviceHelper : IDeviceHelper
    {
        public void ClearBrowserCache()
        {
            // The WebView cache is shared across the app, so clearing it through a temporary view,
            // with true to include disk files, clears it for every WebView.
            using (var webView = new WebView(Application.Context))
            {
                webView.ClearCache(true);
            }

            var cookieManager = CookieManager.Instance;
            cookieManager.RemoveAllCookie();
        }

        public string GetDeviceType()
        {
            return "ANDROID";
        }
    }
}
