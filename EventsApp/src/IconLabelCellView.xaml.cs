/*
 * Declares a compiled-XAML cell view built on BaseViewCell, plus a one-way converter that turns a
 * SocialType value into a fixed RGB color for bindings.
 */
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IconLabelCellView : BaseViewCell
    {
        public IconLabelCellView()
        {
            InitializeComponent();
        }
    }

    public class SocialColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast fails when the bound value is null or not a SocialType.
            switch ((SocialType)value)
            {
                case SocialType.Facebook:
                    return Color.FromRgb(60, 91, 150);
                case SocialType.Linkedin:
                    return Color.FromRgb(18, 117, 177);
                case SocialType.Twitter:
                    return Color.FromRgb(42, 162, 239);

                // Any other SocialType value yields a transparent color, so nothing is drawn.
                default:
                    return Color.Transparent;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }
}
