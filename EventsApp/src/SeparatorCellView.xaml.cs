/*
 * A BaseViewCell whose layout is defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SeparatorCellView : BaseViewCell
	{
		public SeparatorCellView()
		{
			// Builds the XAML elements; named elements stay null until this runs.
			InitializeComponent();
		}
	}
}
