using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Label limited to Lines lines (-1: no limit), with a rounded, bordered background that the
    /// platform view draws from CornerRadius, BorderColor, BorderWidth and Padding.
    /// </summary>
    public class MultilineLabel : Label
    {
        public static readonly BindableProperty LinesProperty = BindableProperty.Create(nameof(Lines), typeof(int), typeof(MultilineLabel), -1,
            propertyChanged: (b, o, n) => ((MultilineLabel)b).MaxLines = (int)n);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(MultilineLabel), 0f);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(MultilineLabel), Color.Transparent);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(float), typeof(MultilineLabel), 0f);

        public int Lines { get => (int)GetValue(LinesProperty); set => SetValue(LinesProperty, value); }
        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public float BorderWidth { get => (float)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }

        /// <summary>Inner padding, in dp, on all four sides of the text.</summary>
        public new int Padding { get; set; }
    }
}
