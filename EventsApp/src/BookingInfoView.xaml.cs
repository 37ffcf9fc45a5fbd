/*
 * Grid-based view code-behind whose child layout comes from its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace EventsApp
{
    public partial class BookingInfoView : Grid
    {
        public BookingInfoView()
        {
            // Builds the elements declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}
