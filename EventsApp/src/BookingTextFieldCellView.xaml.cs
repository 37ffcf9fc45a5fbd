/*
 * Code-behind that builds this cell's view from its paired XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class BookingTextFieldCellView : BaseViewCell
    {
        public BookingTextFieldCellView()
        {
            // Creates the XAML-declared elements, so nothing should touch them before this.
            InitializeComponent();
        }
    }
}
