/*
 * Code-behind for the page that the ViewFor attribute links to OpportunitiesPhotoViewModel; its
 * constructor only loads the XAML layout.
 */
namespace EventsApp.Views.Opportunities
{
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	using EventsApp.Core;

	using AppCore.Controls;

	using Nostromo;

	[ViewFor(typeof(OpportunitiesPhotoViewModel))]
	public partial class OpportunitiesPhotoView  : OpportunitiesBasePageView
	{
		public OpportunitiesPhotoView()
		{
			// Builds the controls declared in the XAML, so it must run before any named element is
			// used.
			InitializeComponent();
		}
	}
}
