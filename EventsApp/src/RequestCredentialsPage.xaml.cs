/*
 * Page marked by ViewFor as the view for RequestCredentialsPageViewModel; it loads its XAML and
 * hides the navigation bar.
 */
using Nostromo;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using EventsApp.Core;

namespace EventsApp
{
	[ViewFor(typeof(RequestCredentialsPageViewModel))]
	public partial class RequestCredentialsPage : ViewPage
	{
		public RequestCredentialsPage()
		{
			InitializeComponent();
			// This only takes effect when the page is shown inside a NavigationPage.
			NavigationPage.SetHasNavigationBar(this, false);
		}
	}
}
