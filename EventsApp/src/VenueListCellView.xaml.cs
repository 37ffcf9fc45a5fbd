/*
 * Defines a list cell whose visual content comes from its paired XAML markup, loaded when the cell
 * is constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

using ViewCell = Xamarin.Forms.ViewCell;

namespace EventsApp
{
    public partial class VenueListCellView : ViewCell
    {
        public VenueListCellView()
        {
            // Loads the XAML-declared content into this cell.
            InitializeComponent();
        }
    }
}
