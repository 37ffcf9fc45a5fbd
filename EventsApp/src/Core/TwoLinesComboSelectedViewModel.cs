/*
 * Two-line kind of the selected combo cell that adds nothing to ComboSelectedViewModel.
 */
namespace EventsApp.Core
{
    public class TwoLinesComboSelectedViewModel : ComboSelectedViewModel
    {
        public TwoLinesComboSelectedViewModel()
        {

        }
    }
}
