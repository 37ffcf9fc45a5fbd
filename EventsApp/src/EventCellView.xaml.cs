/*
 * A list cell whose controls come from compiled XAML; binding-context changes just defer to the
 * base cell.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EventCellView : BaseViewCell
	{
		public EventCellView()
		{
			// Builds the XAML-declared controls, so it must run before any code uses them.
			InitializeComponent();
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
		}
	}
}
