/*
 * Text cells share BaseTextCellViewModel, which holds the bindable text colour, font name and font
 * size; TextCellViewModel adds a flag for showing an arrow. Font names are stored lower-cased and
 * fall back to "Primary-Regular" when empty.
 */
using System;
using EventsApp.Core.Interfaces;
using ReactiveUI;

namespace EventsApp.Core
{
    public class TextCellViewModel : BaseTextCellViewModel
    {
        private bool showArrow;
        public bool ShowArrow
        {
            get { return showArrow; }
            set { this.RaiseAndSetIfChanged(ref showArrow, value); }
        }

        public TextCellViewModel()
        {
        }
    }

    public class BaseTextCellViewModel : BaseCellViewModel
    {
        private string textColor = ColorTheme.TextColor.ToString();
        public string TextColor
        {
            // Unlike the font getter, this returns an empty colour as it is, with no fallback to
            // the theme.
            get { return textColor; }
            set { this.RaiseAndSetIfChanged(ref textColor, value); }
        }

        private string font = "Primary-Regular";
        public string FontName
        {
            get
            {
                if (string.IsNullOrEmpty(font))
                    return "Primary-Regular";
                return font;
            }
            set { this.RaiseAndSetIfChanged(ref font, value.ToLower()); }
        }

        private int _fontSize = 24;
        public int FontSize
        {
            get { return _fontSize; }
            set { this.RaiseAndSetIfChanged(ref _fontSize, value); }
        }
    }
}
