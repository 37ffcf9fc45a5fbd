/*
 * A BaseChatCell whose layout is defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SenderChatCell : BaseChatCell
	{
		public SenderChatCell()
		{
			// Builds the XAML-defined elements, which don't exist before this call.
			InitializeComponent ();
		}
    }
}
