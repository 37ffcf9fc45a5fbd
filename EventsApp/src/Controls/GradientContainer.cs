/*
 * Holds the two bindable colours and the middle point of a gradient background. The class only
 * stores these values and draws nothing itself. Both colours default to transparent, and the
 * middle point defaults to 0.5.
 */
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Container painted with a horizontal gradient from StartColor to EndColor.
    /// </summary>
    public class GradientContainer : ContentView
    {
        public static readonly BindableProperty StartColorProperty = BindableProperty.Create(nameof(StartColor), typeof(Color), typeof(GradientContainer), Color.Transparent);
        public static readonly BindableProperty EndColorProperty = BindableProperty.Create(nameof(EndColor), typeof(Color), typeof(GradientContainer), Color.Transparent);
        /// <summary>
        /// A default of 0.5 puts the middle point halfway between the start and end colours.
        /// </summary>
        public static readonly BindableProperty GradientMiddlePointProperty = BindableProperty.Create(nameof(GradientMiddlePoint), typeof(float), typeof(GradientContainer), 0.5f);

        public Color StartColor { get => (Color)GetValue(StartColorProperty); set => SetValue(StartColorProperty, value); }
        public Color EndColor { get => (Color)GetValue(EndColorProperty); set => SetValue(EndColorProperty, value); }
        public float GradientMiddlePoint { get => (float)GetValue(GradientMiddlePointProperty); set => SetValue(GradientMiddlePointProperty, value); }
    }
}
