/*
 * Draws a Forms CornerRadiusContainer on Android as a GradientDrawable background with a fill
 * colour, a border and rounding on selected corners. Each property change copies every value from
 * the Forms element into fields. Each layout pass then builds a new drawable from those fields, so
 * a change shows up at the next layout.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Graphics;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Graphics.Drawables;
using System.ComponentModel;

namespace EventsApp.Droid
{
    public class CornerRadiusContainerDroid : ViewRenderer
    {
        float _cornerRadius;
        Android.Graphics.Color _bkgColor;
        Android.Graphics.Color _borderColor;
        float _borderWidth;
        CornerFlags _cornerFlags;

        public CornerRadiusContainerDroid(Context context) : base(context)
        {
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if ((int)Build.VERSION.SdkInt < 18)
                SetLayerType(LayerType.Software, null);

            // The Forms value is scaled by 5, so a CornerRadius of 4 gives a radius of 20. The
            // sender must be a CornerRadiusContainer, because any other sender makes these casts
            // yield null and throw.
            _cornerRadius = (sender as CornerRadiusContainer).CornerRadius * 5;
            _bkgColor = (sender as CornerRadiusContainer).BackgroundColor.ToAndroid();
            _borderColor = (sender as CornerRadiusContainer).BorderColor.ToAndroid();
            _borderWidth = (sender as CornerRadiusContainer).BorderWidth;
            _cornerFlags = (sender as CornerRadiusContainer).CornerEnum;
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            // A corner is rounded only when its flag is set in CornerEnum; every other corner gets
            // radius 0 and stays square.
            var topLeft = _cornerFlags.HasFlag(CornerFlags.TopLeft) ? _cornerRadius : 0f;
            var topRight = _cornerFlags.HasFlag(CornerFlags.TopRight) ? _cornerRadius : 0f;
            var bottomLeft = _cornerFlags.HasFlag(CornerFlags.BottomLeft) ? _cornerRadius : 0f;
            var bottomRight = _cornerFlags.HasFlag(CornerFlags.BottomRight) ? _cornerRadius : 0f;
            
            // SetCornerRadii expects x and y radius pairs in the order top-left, top-right,
            // bottom-right, bottom-left. With radius 20 and only TopLeft and TopRight set, this is
            // {20,20,20,20,0,0,0,0}.
            float[] cornerRadiusArray = new float[] { topLeft, topLeft, topRight, topRight, bottomRight, bottomRight, bottomLeft, bottomLeft };

            var shape = new GradientDrawable();
            // The border width is truncated to whole pixels, so 1.5 becomes 1.
            shape.SetStroke((int)_borderWidth, _borderColor);
            shape.SetCornerRadii(cornerRadiusArray);
            shape.SetColor((int)_bkgColor);
            Background = shape;
        }
    }
}
