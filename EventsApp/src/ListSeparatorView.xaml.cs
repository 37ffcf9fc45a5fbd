/*
 * Code-behind for a list separator cell that loads its compiled XAML layout and inherits its cell
 * behaviour from BaseViewCell.
 */
using EventsApp.Common.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListSeparatorView : BaseViewCell
    {
        public ListSeparatorView()
        {
            InitializeComponent();
        }
    }
}
