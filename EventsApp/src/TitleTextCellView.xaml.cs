/*
 * Code-behind for a list cell whose layout is defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TitleTextCellView : BaseViewCell
    {
        public TitleTextCellView()
        {
            // Builds the cell's XAML-defined content before anything can use it.
            InitializeComponent();
        }
    }
}
