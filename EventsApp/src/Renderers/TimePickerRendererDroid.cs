/*
 * Android renderer for every Xamarin.Forms TimePicker. After each element change, once the native
 * control exists, it clears the background, sets a text size of 14 and applies the
 * Primary-Light.ttf asset font.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Content;
using Android.Widget;
using Android.Graphics;

[assembly: ExportRenderer(typeof(TimePicker), typeof(EventsApp.Renderers.TimePickerRendererDroid))]
namespace EventsApp.Renderers
{
    public class TimePickerRendererDroid : TimePickerRenderer
    {
        public TimePickerRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TimePicker> e)
        {
            base.OnElementChanged(e);

            // When there is no native control, styling is skipped for that change.
            if (Control != null)
            {
                Control.Background = null;
                Control.TextSize = 14;
                Control.Typeface = Typeface.CreateFromAsset(Context.Assets, "Primary-Light.ttf");
            }
        }
    }
}
