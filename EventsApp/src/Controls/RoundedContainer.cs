using Xamarin.Forms;

namespace EventsApp.Core
{
    /// <summary>
    /// Container drawn as a pill or circle (corner radius half of the shorter side) with a border.
    /// </summary>
    public class RoundedContainer : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(RoundedContainer), Color.Transparent);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(float), typeof(RoundedContainer), 0f);

        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public float BorderWidth { get => (float)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
    }
}
