/*
 * Draws a RoundedContainer with a GradientDrawable background whose fill, border and corner radius
 * come from the element. Colors and border width are copied when an element property changes. The
 * radius is worked out from the view size. The drawable is rebuilt on each size change and before
 * every draw.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Graphics;
using EventsApp.Droid;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using EventsApp.Core;
using static EventsApp.Core.RoundedContainer;
using System.ComponentModel;

namespace EventsApp.Droid
{
    public class RoundedContainerDroid : Xamarin.Forms.Platform.Android.ViewRenderer
    {
        Android.Graphics.Color _bkgColor;
        Android.Graphics.Color _borderColor;
        float _borderWidth;        
        int _cornerRadius;

        protected override void OnElementChanged(ElementChangedEventArgs<View> e)
        {
            base.OnElementChanged(e);
            {
                // enable for pre-API 18
                if (e.OldElement == null && (int)Android.OS.Build.VERSION.SdkInt < 18)
                    SetLayerType(Android.Views.LayerType.Software, null);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Each property change re-reads all three values; before the first change they hold
            // their default values.
            _bkgColor = (sender as RoundedContainer).BackgroundColor.ToAndroid();
            _borderColor = (sender as RoundedContainer).BorderColor.ToAndroid();
            _borderWidth = (sender as RoundedContainer).BorderWidth;
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            // Half the shorter side, doubled when applied, e.g. 200×81 gives 40 and a radius of
            // 80; integer division drops the odd pixel.
            _cornerRadius = (Math.Min(w, h)) / 2;
            ChangeGradient();
        }

        public RoundedContainerDroid(Context context) : base(context)
        {
        }

        private void ChangeGradient()
        {
            var shape = new GradientDrawable();
            shape.SetStroke((int)_borderWidth, _borderColor);
            shape.SetCornerRadius(_cornerRadius * 2);
            shape.SetColor(_bkgColor);

            this.SetBackground(shape);
        }          

        public override void Draw(Canvas canvas)
        {
            // Rebuilding before every draw lets property changes made since the last size change
            // show up.
            ChangeGradient();
            base.Draw(canvas);
        }
    }
}
