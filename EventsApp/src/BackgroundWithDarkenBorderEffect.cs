/*
 * Attached BackgroundColor property (default white) that, when changed on an element implementing
 * IBorderElement, sets that element's background to the new color and its BorderColor to the same
 * color at saturation 0.4.
 */
using Xamarin.Forms;

namespace EventsApp
{    
    public static class BackgroundWithDarkenBorderEffect
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.CreateAttached("BackgroundColor", typeof(Color), typeof(BackgroundWithDarkenBorderEffect), Color.White
        , propertyChanged: HasBackgroundColorChanged
        );
        public static Color GetBackgroundColor(BindableObject view)
        {
            return (Color)view.GetValue(BackgroundColorProperty);
        }

        public static void SetBackgroundColor(BindableObject view, Color value)
        {
            view.SetValue(BackgroundColorProperty, value);
        }

        private static void HasBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as IBorderElement;

            // Elements without IBorderElement are left untouched, background included.
            if (view == null) return;

            // WithSaturation keeps hue and luminosity and replaces only saturation, so a fully
            // saturated red becomes the same red at saturation 0.4.
            Color borderColor = ((Color)newValue).WithSaturation(0.4);

            bindable.GetType().GetProperty("BorderColor").SetValue(bindable, borderColor);

            (bindable as View).BackgroundColor = (Color)newValue;
        }

        private static BindableProperty borderColorProperty = BindableProperty.Create("BorderColor", typeof(Color),
                                     typeof(IBorderElement), null);
    }
}
