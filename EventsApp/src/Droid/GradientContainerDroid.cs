/*
 * Paints a horizontal linear gradient behind the children of a Forms GradientContainer on Android.
 * Start and end colours are copied from the element on each property change and read back on every
 * draw.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Graphics;
using Android.Content;
using Android.Views;
using System.ComponentModel;

namespace EventsApp.Droid
{
    public class GradientContainerDroid : ViewRenderer
    {
        Android.Graphics.Color _startColor;
        Android.Graphics.Color _endcolor;
        float _middlePoint;

        public GradientContainerDroid(Context context) : base(context)
        {
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            _startColor = (sender as GradientContainer).StartColor.ToAndroid();
            _endcolor = (sender as GradientContainer).EndColor.ToAndroid();
            _middlePoint = (sender as GradientContainer).GradientMiddlePoint;
        }

        protected override void DispatchDraw(global::Android.Graphics.Canvas canvas)
        {
           // The gradient runs from x=0 to the view's width at constant y, so it changes only from
           // left to right. Clamp repeats the edge colours beyond that range.
           var shader = new  LinearGradient(0, 0, Width, 0, this._startColor, this._endcolor, Shader.TileMode.Clamp);

            var paint = new Paint()
            {
                Dither = true
            };

            paint.SetShader(shader);
            // DrawPaint fills the whole canvas with the gradient before the base call draws the
            // children, so the children appear on top.
            canvas.DrawPaint(paint);

            base.DispatchDraw(canvas);
        }
    }
}
