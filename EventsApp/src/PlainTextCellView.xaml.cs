/*
 * A Xamarin.Forms list cell whose layout is defined entirely in its paired XAML.
 */
using AppCore.Android.Views;
using Android.Content;
using Xamarin.Forms;

namespace EventsApp
{
    public partial class PlainTextCellView : BaseViewCell
    {
        public PlainTextCellView()
        {
            // Loads the XAML layout; it must run before the cell's content exists.
            InitializeComponent();
        }
    }
}
