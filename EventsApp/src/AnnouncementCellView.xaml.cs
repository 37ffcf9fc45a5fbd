/*
 * Code-behind for a list cell whose layout is compiled from XAML at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Nostromo.Events;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AnnouncementCellView : BaseViewCell      
    {
		public AnnouncementCellView()
		{
			// Elements named in the XAML stay null until this runs.
			InitializeComponent();
		}
	}
}
