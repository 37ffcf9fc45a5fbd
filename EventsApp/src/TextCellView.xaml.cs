/*
 * Cell view whose layout is declared in XAML and compiled at build time.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AppCore;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TextCellView : BaseViewCell
	{
		public TextCellView()
		{
			// Builds the XAML layout; named elements stay null until this runs.
			InitializeComponent();

		}

	}


}
