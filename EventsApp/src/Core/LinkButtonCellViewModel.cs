/*
 * Cell view model that adds nothing to BaseCellViewModel; its constructor is empty.
 */
using EventsApp.CustomControls.Cells;

namespace EventsApp.Core
{
    public class LinkButtonCellViewModel : BaseCellViewModel
    {
        public LinkButtonCellViewModel()
        {
        }
    }
}
