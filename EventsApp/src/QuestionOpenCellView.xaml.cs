/*
 * Code-behind whose constructor builds the view from its XAML, which is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuestionOpenCellView : BaseViewCell
	{
		public QuestionOpenCellView()
		{
			InitializeComponent();   
		}
	}
}
