/*
 * Backs a booking form text cell: its text and whether it is editable, both raising change
 * notifications for binding.
 */
using ReactiveUI;
namespace EventsApp.Core
{
    public class BookingTextFieldViewModel : BaseCellViewModel
    {
        private string text;
        public string Text
        {
            get { return this.text; }
            set { this.RaiseAndSetIfChanged(ref text, value); }
        }

        private bool isEnabled;
        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set { this.RaiseAndSetIfChanged(ref isEnabled, value); }
        }

    }
}
