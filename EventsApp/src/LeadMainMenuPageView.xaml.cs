/*
 * Xamarin.Forms page registered through ViewFor as the view for LeadMainMenuPageViewModel; adds
 * nothing beyond its XAML layout.
 */
using EventsApp.Core;

using Nostromo;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[ViewFor(typeof(LeadMainMenuPageViewModel))]
	public partial class LeadMainMenuPageView : ViewPage
	{
		public LeadMainMenuPageView()
		{
			// Builds the controls declared in the page's XAML, so named elements exist only after
			// this call.
			this.InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}
	}
}
