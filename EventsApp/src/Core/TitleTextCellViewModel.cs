/*
 * Cell view model carrying a LabelStyle chosen by whoever builds it.
 */
namespace EventsApp.Core
{
    public class TitleTextCellViewModel : BaseCellViewModel
    {
        public LabelStyleEnum LabelStyle { get; set; }

        public TitleTextCellViewModel()
        {

        }
    }
}
