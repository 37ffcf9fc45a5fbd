/*
 * Empty Xamarin.Forms page subclass that adds no behaviour to ViewPage.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public class ChatPageRenderer : ViewPage
    {
        public ChatPageRenderer()
        {
        }
    }
}
