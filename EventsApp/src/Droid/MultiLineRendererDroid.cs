/*
 * Renders MultilineLabel controls as wrapping Android text views with a rounded, bordered
 * background. Element changes apply the line limit. Every property change rereads corner radius,
 * colors, border width and padding from the label, converts the padding to pixels and rebuilds the
 * background drawable.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using EventsApp.Core;
using EventsApp.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(MultilineLabel), typeof(MultiLineRendererDroid))]
namespace EventsApp.Droid
{
    public class MultiLineRendererDroid : Xamarin.Forms.Platform.Android.LabelRenderer
    {
        private float _cornerRadius;
        private Android.Graphics.Color _bkgColor;
        private Android.Graphics.Color _borderColor;
        private float _borderWidth;
        private int _padding;

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            var lbl = (MultilineLabel)Element;
            // A Lines value of -1 skips this and leaves the text view's own line settings; any
            // other value allows from one up to Lines lines.
            if (lbl != null && lbl.Lines != -1)
            {
                Control.SetSingleLine(false);
                Control.SetMaxLines(lbl.Lines);
                Control.SetMinLines(1);
            }
        }

        public MultiLineRendererDroid(Android.Content.Context context) : base(context) { }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if ((int)Android.OS.Build.VERSION.SdkInt < 18)
            {
                SetLayerType(LayerType.Software, null);
            }

            // All five fields are recomputed on every property change, so the background follows
            // the label's current values and not only the property that changed.
            _cornerRadius = (sender as MultilineLabel).CornerRadius;
            _bkgColor = ((sender as MultilineLabel).BackgroundColor).ToAndroid();
            _borderColor = (((sender as MultilineLabel).BorderColor).ToAndroid());
            _borderWidth = (sender as MultilineLabel).BorderWidth;
            _padding = (int)(sender as MultilineLabel).Padding;

            float density = Resources.DisplayMetrics.Density;
            // Padding is scaled by screen density and rounded to pixels: Padding 8 at density 2.0
            // gives 8*2+0.5=16.5, truncated to 16 on all four sides.
            int paddedValue = (int)(_padding * density + 0.5f);
            Control.SetPadding(paddedValue, paddedValue, paddedValue, paddedValue);

            DrawCornerRadius();
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
        }
        
        private void DrawCornerRadius()
        {
            GradientDrawable gd = new GradientDrawable();
            gd.SetStroke((int)_borderWidth, _borderColor);
            // The radius is doubled and used as pixels, so CornerRadius 5 gives a 10 pixel corner.
            gd.SetCornerRadius(_cornerRadius * 2);
            gd.SetColor((int)_bkgColor);

            this.SetBackground(gd);
        }   
    }
}
