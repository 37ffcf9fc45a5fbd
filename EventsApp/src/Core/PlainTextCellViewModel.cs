/*
 * Cell view model for plain text, with no members beyond those of BaseCellViewModel.
 */
namespace EventsApp.Core
{
    public class PlainTextCellViewModel : BaseCellViewModel
    {
        public PlainTextCellViewModel()
        {

        }
    }
}
