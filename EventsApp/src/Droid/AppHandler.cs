/*
 * Opens a URI in whichever Android app handles it, by starting a view intent from the current
 * activity, and returns an already completed task that says whether an app was found.
 */
using System.Threading.Tasks;
using EventsApp.Core;
using Android.Content;
using Android.App;
using Xamarin.Forms;
using Plugin.CurrentActivity;

[assembly: Dependency(typeof(EventsApp.Droid.AppHandler))]
namespace EventsApp.Droid
{
  [Nostromo.Dependency]
  public class AppHandler : IAppHandler
  {
    public Task<bool> LaunchApp(string uri)
    {
      var res = false;
      try
      {
        var newUri = Android.Net.Uri.Parse(uri.ToString());
        var intent = new Intent(Intent.ActionView, newUri);
        intent.AddFlags(ActivityFlags.NewTask);
        CrossCurrentActivity.Current.Activity.StartActivity(intent);
        res = true;
      }
      catch (ActivityNotFoundException)
      {
        // No installed app handles the URI. Other exceptions still propagate to the caller.
        res = false;
      }

      return Task.FromResult(res);
    }
  }
}
