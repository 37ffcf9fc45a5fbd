/*
 * Code-behind for a compiled-XAML cell view; the constructor only loads its XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkButtonCellView : BaseViewCell
    {
        public LinkButtonCellView()
        {
            InitializeComponent();      
        }
    }
}
