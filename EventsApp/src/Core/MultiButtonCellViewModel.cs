/*
 * Holds bindable display settings for a cell that shows a row of buttons from DataSource, with
 * optional paging and a page indicator. Each property raises a ReactiveUI change notification when
 * its value changes, so a bound view updates. Text colour and font name fall back to the theme
 * colour or a default font when an empty value is stored.
 */
using EventsApp.Core.Interfaces;
using System;
using System.Collections.Generic;
using ReactiveUI;

namespace EventsApp.Core
{
    public class MultiButtonCellViewModel : BaseCellViewModel
    {
        private string style;
        public string Style
        {
            get { return style; }
            set { this.RaiseAndSetIfChanged(ref style, value); }
        }

        private IEnumerable<MultiButtonModel> dataSource;
        public IEnumerable<MultiButtonModel> DataSource
        {
            get { return dataSource; }
            set { this.RaiseAndSetIfChanged(ref dataSource, value); }
        }

        private int timeScroll;
        public int TimeScroll
        {
            get { return timeScroll; }
            set { this.RaiseAndSetIfChanged(ref timeScroll, value); }
        }

        private double cellHeight;
        public double CellHeight
        {
            get { return cellHeight; }
            set { this.RaiseAndSetIfChanged(ref cellHeight, value); }
        }

        private bool pagingEnabled;
        public bool PagingEnabled
        {
            get { return pagingEnabled; }
            set { this.RaiseAndSetIfChanged(ref pagingEnabled, value); }
        }

        private bool isPageIndicatorVisible;
        public bool IsPageIndicatorVisible
        {
            get { return isPageIndicatorVisible; }
            set { this.RaiseAndSetIfChanged(ref isPageIndicatorVisible, value); }
        }

        private int itemPerPage;
        public int ItemPerPage
        {
            get { return itemPerPage; }
            set { this.RaiseAndSetIfChanged(ref itemPerPage, value); }
        }

        private int currentPage;
        public int CurrentPage
        {
            get { return currentPage; }
            set { this.RaiseAndSetIfChanged(ref currentPage, value); }
        }

        /// <summary>
        /// Starts from the theme text colour, and the getter falls back to it when an empty value
        /// was stored, so bindings never receive an empty colour.
        /// </summary>
        private string textColor = ColorTheme.TextColor.ToString();
        public string TextColor
        {
            get
            {
                if (string.IsNullOrEmpty(textColor))
                    return ColorTheme.TextColor.ToString();
                return textColor;
            }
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
            // Stored names are lower-cased, while the initial and fallback "Primary-Regular" keep
            // their capitals because they never pass through this setter.
            set { this.RaiseAndSetIfChanged(ref font, value.ToLower()); }
        }

        /// <summary>
        /// Default size 14, held as a float, unlike the integer FontSize of the text cells.
        /// </summary>
        private float fontSize = 14;
        public float FontSize
        {
            get { return fontSize; }
            set { this.RaiseAndSetIfChanged(ref fontSize, value); }
        }

        public MultiButtonCellViewModel()
        {

        }
    }
}
