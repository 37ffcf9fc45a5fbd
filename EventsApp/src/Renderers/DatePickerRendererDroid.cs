/*
 * Android renderer for every Xamarin.Forms DatePicker. It removes the native EditText background,
 * sets a text size of 14 and the Primary-Light.ttf asset font, and zeroes line spacing and
 * vertical padding while keeping horizontal padding.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Content;
using Android.Widget;
using Android.Graphics;

[assembly: ExportRenderer(typeof(DatePicker), typeof(EventsApp.Renderers.DatePickerRendererDroid))]
namespace EventsApp.Renderers
{
    public class DatePickerRendererDroid : DatePickerRenderer
    {
        public DatePickerRendererDroid(Context context) : base(context)
        {
        }

        protected override EditText CreateNativeControl()
        {
            var textView = base.CreateNativeControl();
            textView.Background = null;
            textView.TextSize = 14;
            // The font asset is loaded again each time a native control is created.
            textView.Typeface = Typeface.CreateFromAsset(Context.Assets, "Primary-Light.ttf");
            textView.SetLineSpacing(0f, 0f);
            textView.SetPadding(textView.PaddingLeft, 0, textView.PaddingRight, 0);
            return textView;
        }
    }
}
