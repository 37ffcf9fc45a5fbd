/*
 * Uses the default Android entry renderer but removes the native EditText's background drawable
 * and padding, so the field shows only its text.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AEntry = Android.Widget.EditText;
using Android.Graphics.Drawables;
using Android.Content;
using EventsApp.Core;

namespace EventsApp.Droid
{
    public class EntryRendererDroid : EntryRenderer
    {
        public EntryRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // There is nothing to style until a native control exists.
            if (Control == null) return;
            Control.Background = null;
            Control.SetPadding(0, 0, 0, 0);            
        }
    }
}
