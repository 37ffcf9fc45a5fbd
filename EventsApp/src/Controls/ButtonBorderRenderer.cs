using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Button with rounded corners: BorderRadius sets the corner radius.
    /// </summary>
    public class ButtonBorderRenderer : Button
    {
        public static readonly BindableProperty BorderRadiusProperty = BindableProperty.Create(nameof(BorderRadius), typeof(int), typeof(ButtonBorderRenderer), -1,
            propertyChanged: (b, o, n) => ((Button)b).CornerRadius = (int)n);

        public int BorderRadius { get => (int)GetValue(BorderRadiusProperty); set => SetValue(BorderRadiusProperty, value); }
    }
}
