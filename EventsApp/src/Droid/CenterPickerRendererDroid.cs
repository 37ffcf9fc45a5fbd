/*
 * Styles centered pickers by running the base picker styling first, then removing the background,
 * centering the text and swapping in the regular-weight font, so the base text size of 14 is kept.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace EventsApp.Droid
{
    public class CenterPickerRendererDroid : PickerRendererDroid
    {
        public CenterPickerRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
                return;

            Control.Background = null;
            Control.Gravity = GravityFlags.Center;
            Control.Typeface = Typeface.CreateFromAsset(Context.Assets, "Primary-Regular.ttf");
        }
    }
}
