using System;
using System.Globalization;
using System.Reflection;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Xamarin.Forms;

namespace EventsApp.Converters
{
    /// <summary>
    /// Colour named by a page payload: a theme colour name ("textColor", "PrimaryColor"…, from the
    /// application resources), or a colour name or hex value ("white", "#FF0000"); any other name
    /// (the payloads' fallback key names, e.g. "separatorBackgroundColor") is the default colour.
    /// </summary>
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text))
                return Color.Default;
            if (Enum.TryParse(text, true, out ColorTheme theme) && Application.Current.Resources.TryGetValue(theme.ToString(), out var color))
                return color;
            try
            {
                return new ColorTypeConverter().ConvertFromInvariantString(text);
            }
            catch (InvalidOperationException)
            {
                return Color.Default;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Changes the case of a text: parameter "u" upper case, "l" lower case, anything else as is.
    /// </summary>
    public class CaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            switch (parameter as string)
            {
                case "u": return text?.ToUpper();
                case "l": return text?.ToLower();
                default: return text;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Font family of a font resource name ("Primary-Regular"…); an unknown name is used as the
    /// family itself.
    /// </summary>
    public class FontConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var name = value as string;
            if (name != null && Application.Current.Resources.TryGetValue(name, out var font))
                return font is OnPlatform<string> platformFont ? (string)platformFont : font;
            return name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Image aspect from its name in any case ("aspectFit", "Fill"…); AspectFit otherwise.
    /// </summary>
    public class ImgAspectConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Enum.TryParse(value as string, true, out Aspect aspect) ? aspect : Aspect.AspectFit;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Layout options from their name in any case ("Start", "centerAndExpand"…); Start otherwise.
    /// </summary>
    public class LayoutOptionsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var field = value is string name ? typeof(LayoutOptions).GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) : null;
            return field?.GetValue(null) ?? LayoutOptions.Start;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Icon of a sent chat message's status.
    /// </summary>
    public class StatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case ChatState.Failed: return ImageSource.FromFile("chat_errore");
                case ChatState.Sending: return ImageSource.FromFile("chat_invio");
                case ChatState.Sent: return ImageSource.FromFile("chat_inviato");
                case ChatState.Received: return ImageSource.FromFile("chat_ricevuto");
                case ChatState.Read: return ImageSource.FromFile("chat_letto");
                default: return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// True when the text has something in it.
    /// </summary>
    public class StringNullOrEmptyBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Margin from a size: parameter "LeftPadding" puts it on the left, "HorizontalPadding" on
    /// both sides (PaddingTypeEnum names); no margin otherwise.
    /// </summary>
    public class ThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var size = value == null ? 0 : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            Enum.TryParse(parameter as string, out PaddingTypeEnum type);
            switch (type)
            {
                case PaddingTypeEnum.LeftPadding: return new Thickness(size, 0, 0, 0);
                case PaddingTypeEnum.HorizontalPadding: return new Thickness(size, 0, size, 0);
                default: return new Thickness(0);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
