using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using EventsWS;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// A picker over Source's key/text pairs: the view shows Collection (the texts) and writes the
    /// picked position to SelectedItem (-1 = none), then runs CommandOnSelectedItem.
    /// </summary>
    public class ComboSelectedViewModel : BaseCellViewModel
    {
        private Source _source = new Source();
        public Source Source
        {
            get => _source;
            set
            {
                this.RaiseAndSetIfChanged(ref _source, value ?? new Source());
                Collection = _source.Select(kv => kv.Value).ToList();
            }
        }

        private IEnumerable<string> _collection;
        public IEnumerable<string> Collection
        {
            get => _collection;
            private set => this.RaiseAndSetIfChanged(ref _collection, value);
        }

        private int _selectedItem = -1;
        public int SelectedItem
        {
            get => _selectedItem;
            set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
        }

        /// <summary>
        /// The key at SelectedItem, or null when nothing is picked.
        /// </summary>
        public string SelectedKey => SelectedItem >= 0 && SelectedItem < Source.Count ? Source[SelectedItem].Key : null;

        public ICommand CommandOnSelectedItem { get; set; }

        private int _fontSize = 18;
        public int FontSize
        {
            get => _fontSize;
            set => this.RaiseAndSetIfChanged(ref _fontSize, value);
        }

        private bool _boldText;
        public bool BoldText
        {
            get => _boldText;
            set => this.RaiseAndSetIfChanged(ref _boldText, value);
        }

        /// <summary>
        /// Picks the entry with this key; an unknown key clears the selection.
        /// </summary>
        public void SetSelectedItem(string key)
        {
            SelectedItem = Source.FindIndex(kv => kv.Key == key);
        }
    }

    /// <summary>
    /// The same picker drawn as the booking form's titled row (BookingComboSelectedView).
    /// </summary>
    public class BookingComboSelectedViewModel : ComboSelectedViewModel
    {
    }
}
