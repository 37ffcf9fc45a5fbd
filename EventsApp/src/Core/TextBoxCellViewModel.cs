/*
 * Bindable state for a multi-line text box cell: its text, whether it is enabled, and its height,
 * which defaults to 150. Each setter raises a change notification only when the value changes.
 */
using ReactiveUI;

namespace EventsApp.Core
{
    public class TextBoxCellViewModel : BaseCellViewModel
    {
        private string _text;

        public string Text
        {
            get { return _text; }
            set
            {
                this.RaiseAndSetIfChanged(ref _text, value);
            }
        }

        private bool isEnabled;
        public bool IsEnabled {
            get { return isEnabled; }
            set { this.RaiseAndSetIfChanged(ref isEnabled, value); }
        }

        private int height = 150;
        public int Height
        {
            get { return height; }
            set { this.RaiseAndSetIfChanged(ref height, value); }
        }



    }
}
