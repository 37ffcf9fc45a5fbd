using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EventsApp.Core
{
    /// <summary>
    /// The cells a DynamicList shows. ListVMVisualizzati is observable, so inserting or removing a
    /// cell updates the list on screen.
    /// </summary>
    public class DynamicListSource
    {
        public ObservableCollection<BaseCellViewModel> ListVMVisualizzati { get; }

        public DynamicListSource(IEnumerable<BaseCellViewModel> cells)
        {
            ListVMVisualizzati = new ObservableCollection<BaseCellViewModel>(cells ?? new BaseCellViewModel[0]);
        }
    }
}
