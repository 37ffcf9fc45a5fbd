/*
 * Bindable settings for a separator cell in a list: height, horizontal padding and a background
 * color string. Each setter raises a change notification only when the value actually changes.
 */
using AppCore.Interfaces;
using ReactiveUI;

namespace EventsApp.Core
{
    public class ListSeparatorViewModel : BaseCellViewModel
    {
        private float _cellHeight;
        private double _horizontalPadding;
        private string separatorBackgroundColor;

        public float CellHeight
        {
            get { return _cellHeight; }
            set { this.RaiseAndSetIfChanged(ref _cellHeight, value); }
        }

        public double HorizontalPadding
        {
            get { return _horizontalPadding; }
            set { this.RaiseAndSetIfChanged(ref _horizontalPadding, value); }
        }

        public string SeparatorBackgroundColor
        {
            get => separatorBackgroundColor;
            set { this.RaiseAndSetIfChanged(ref separatorBackgroundColor, value); }
        }
    }
}
