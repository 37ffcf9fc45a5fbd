/*
 * Removes the native background drawable from Forms editors once the native control exists,
 * dropping the default Android text field look.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace EventsApp.Droid
{
    public class EditorRendererDroid : EditorRenderer
    {
        public EditorRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                Control.Background = null;
            }
        }
    }
}
