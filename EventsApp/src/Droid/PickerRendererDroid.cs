/*
 * Replaces the Forms picker renderer for every Picker. After base setup it strips the native
 * background and sets 14-size text in a light asset font. CenterPickerRendererDroid builds on this
 * and overrides the font and alignment.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using EventsApp.Core;
using EventsApp.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics.Drawables.Shapes;
using static Xamarin.Forms.Platform.Android.PickerRenderer;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(Picker), typeof(PickerRendererDroid))]
namespace EventsApp.Droid
{
    public class PickerRendererDroid : Xamarin.Forms.Platform.Android.PickerRenderer
    {
        public PickerRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                Control.Background = null;
                Control.TextSize = 14;
                // The font is loaded from assets for each picker, so the asset has to be in the
                // app package.
                Control.Typeface = Typeface.CreateFromAsset(Context.Assets, "Primary-Light.ttf");
            }
        }
    }
}
