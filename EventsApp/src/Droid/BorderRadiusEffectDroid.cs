/*
 * Draws a rounded, optionally bordered background behind an Android view from values that
 * BorderRadiusEffect attaches to its Forms element. OnAttached and OnElementPropertyChanged both
 * read the border color, background color and border width and pass them to UpdateBackground.
 * UpdateBackground works out the radius. When that radius is zero or less, it shrinks the view to
 * a centered square so that the corners form a circle. GetBorderBackground then converts the
 * values to pixels and builds the GradientDrawable that becomes the container's background. Size
 * changes rebuild the drawable as well, so the circle follows the layout.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;
using System;
using AColor = Android.Graphics.Color;
using System.Reactive.Subjects;
using XView = Xamarin.Forms.View;

namespace EventsApp.Droid
{
    public class BorderRadiusEffectDroid : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                // Any exception here is caught and dropped, so a failed first update leaves the
                // view's existing background in place.
                this.UpdateBackground(BorderRadiusEffect.GetBorderColor(this.Element), BorderRadiusEffect.GetBackgroundColor(this.Element), (float)BorderRadiusEffect.GetBorderWidth(this.Element));
            }
            catch (Exception exception)
            {
            }
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs e)
        {
            // A zero Java handle means the native container has already been released, so nothing
            // is touched.
            if (Container.Handle == IntPtr.Zero)
                return;

            base.OnElementPropertyChanged(e);
            if (Element == null || Container == null)
            {
                return;
            }

            // Width and Height are included because the circle size in UpdateBackground depends on
            // the laid-out size; other property changes do not rebuild the drawable.
            if (e.PropertyName == BorderRadiusEffect.BorderWidthProperty.PropertyName || e.PropertyName == BorderRadiusEffect.BorderColorProperty.PropertyName
                          || e.PropertyName == BorderRadiusEffect.RadiusProperty.PropertyName || e.PropertyName == XView.HeightProperty.PropertyName
                          || e.PropertyName == XView.WidthProperty.PropertyName || e.PropertyName == BorderRadiusEffect.BackgroundColorProperty.PropertyName)
            {
                this.UpdateBackground(BorderRadiusEffect.GetBorderColor(this.Element), BorderRadiusEffect.GetBackgroundColor(this.Element), (float)BorderRadiusEffect.GetBorderWidth(this.Element));
            }
        }

        private void UpdateBackground(Color borderColor, Color backgroundColor, float borderWidth)
        {
            var view = Element as XView;
            var radius = (float)BorderRadiusEffect.GetRadius(this.Element);
            if (radius <= 0)
            {
                // The smaller side is used as the circle's diameter: width 120 and height 80 give
                // 80, so the view is requested at 80x80 with radius 40. Before layout both sides
                // are -1, which gives 1, so no size is requested and the radius becomes 0.5.
                float circleRadius = Math.Abs(Math.Min((float)view.Width, (float)view.Height));
                if (circleRadius > 1.0F)
                {
                    // Changing the size requests triggers a new layout, and the resulting Width
                    // and Height changes come back through OnElementPropertyChanged to rebuild the
                    // drawable at the new size.
                    view.HeightRequest = circleRadius;
                    view.WidthRequest = circleRadius;
                    view.HorizontalOptions = LayoutOptions.Center;
                    view.VerticalOptions = LayoutOptions.Center;
                }
                radius = circleRadius / 2;
            }
            Container.Background = GetBorderBackground(borderColor, backgroundColor, borderWidth, radius);
            // Clipping to the outline makes the view's content follow the drawable's rounded
            // corners.
            Container.ClipToOutline = true;
            Container.SetClipToPadding(true);
        }

        private Drawable GetBorderBackground(Color borderColor, Color backgroundColor, float borderWidth, float borderRadius)
        {
            borderWidth = borderWidth > 0 ? borderWidth : 0;
            borderRadius = borderRadius > 0 ? borderRadius : 0;
            borderColor = borderColor != Color.Default ? borderColor : Color.Transparent;
            backgroundColor = backgroundColor != Color.Default ? backgroundColor : Color.Transparent;

            // The values are in device-independent units; on a density of 3, a width of 2 becomes
            // 6 pixels.
            float borderWidthInDp = Android.App.Application.Context.ToPixels(borderWidth);
            float borderRadiusInDp = Android.App.Application.Context.ToPixels(borderRadius);

            GradientDrawable borderDrawable = new GradientDrawable();
            borderDrawable.SetColor(backgroundColor.ToAndroid()); // Background color
            if (borderRadiusInDp > 0)
            {
                borderDrawable.SetCornerRadius(borderRadiusInDp); // border corner radius
            }
            // A stroke is added only when it would be visible, and the cast truncates it, so 2.5
            // pixels draws as 2.
            if (borderColor != Color.Transparent && borderWidthInDp > 0)
            {
                borderDrawable.SetStroke((int)borderWidthInDp, borderColor.ToAndroid()); // border width and color
            }

            return borderDrawable;
        }

        protected override void OnDetached()
        {
        }
    }
}
