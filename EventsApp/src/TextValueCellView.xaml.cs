/*
 * Code-behind for a list cell whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextValueCellView : BaseViewCell
	{
		public TextValueCellView ()
		{
			// Builds the XAML-defined layout; named elements exist only after this.
			InitializeComponent ();
		}
	}
}
