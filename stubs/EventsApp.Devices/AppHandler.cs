// Stand-in for Droid/AppHandler.cs (an Android intent that opens a URI in another app): the URI is
// shown on the text screen as opened; one that is no absolute URI has no app to open it.
using System;
using System.Threading.Tasks;
using EventsApp.Core;
using Xamarin.Forms.Platform.Text;

[assembly: Xamarin.Forms.Dependency(typeof(EventsApp.Devices.AppHandler))]
namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class AppHandler : IAppHandler
    {
        public Task<bool> LaunchApp(string uri)
        {
            if (!Uri.TryCreate(uri.ToString(), UriKind.Absolute, out var target))
            {
                return Task.FromResult(false);
            }
            Screen.Notice($"Opens the app for {target}");
            return Task.FromResult(true);
        }
    }
}
