/*
 * A bindable label and value pair for a cell; both start as empty strings rather than null and
 * notify on change.
 */
using System.Reactive.Linq;
using Nostromo;
using ReactiveUI;

namespace EventsApp.Core
{
    public class TextValueCellViewModel : BaseCellViewModel
    {
        private string _text = "";
        public string Text
        {
            get { return _text; }
            set { this.RaiseAndSetIfChanged(ref _text, value); }
        }

        private string _value = "";
        public string Value
        {
            get { return _value; }
            set { this.RaiseAndSetIfChanged(ref _value, value); }
        }
    }
}
