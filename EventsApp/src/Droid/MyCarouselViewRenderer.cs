/*
 * Plugs in the carousel plugin's Android renderer unchanged, passing the context to its base.
 */
using Android.Content;
using CarouselView.FormsPlugin.Android;

namespace EventsApp.Droid
{
    public class MyCarouselViewRenderer : CarouselViewRenderer
    {
        public MyCarouselViewRenderer(Context context) : base(context)
        {
        }
    }
}
