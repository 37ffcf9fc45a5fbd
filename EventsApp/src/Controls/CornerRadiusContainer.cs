/*
 * A Grid that only stores four bindable values for the platform view to draw from: corner radius,
 * border colour, border width and which corners to round. No property has a change handler, so the
 * shared code does nothing with them beyond holding them.
 */
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Grid with a bordered background whose corners named in CornerEnum are rounded by
    /// CornerRadius; the platform view draws it.
    /// </summary>
    public class CornerRadiusContainer : Grid
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(CornerRadiusContainer), 0f);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(CornerRadiusContainer), Color.Transparent);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(float), typeof(CornerRadiusContainer), 0f);
        /// <summary>
        /// Defaults to CornerFlags.None, so until corners are named, CornerRadius has no corner to
        /// apply to.
        /// </summary>
        public static readonly BindableProperty CornerEnumProperty = BindableProperty.Create(nameof(CornerEnum), typeof(CornerFlags), typeof(CornerRadiusContainer), CornerFlags.None);

        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public float BorderWidth { get => (float)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
        public CornerFlags CornerEnum { get => (CornerFlags)GetValue(CornerEnumProperty); set => SetValue(CornerEnumProperty, value); }
    }
}
