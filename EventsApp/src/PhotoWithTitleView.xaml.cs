/*
 * Code-behind for a XAML view whose markup is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoWithTitleView : BaseViewCell
	{
		public PhotoWithTitleView ()
		{
			// Builds the XAML layout; named elements are null until this runs.
			InitializeComponent ();
		}
	}
}
