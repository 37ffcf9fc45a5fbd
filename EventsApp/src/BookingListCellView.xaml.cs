/*
 * A Xamarin.Forms list cell whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BookingListCellView : ViewCell
	{
		public BookingListCellView ()
		{
            // Builds the child views declared in XAML.
            InitializeComponent();
		}
	}
}
