/*
 * Shows a full-screen gallery carousel for GalleryCarouselPageViewModel, resets its panning on
 * each resize, and closes only through the button handler, which runs CloseCommand after a short
 * delay.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using FFImageLoading.Forms;
using System.Reactive.Linq;
using CarouselView.FormsPlugin.Abstractions;
using System.Reactive.Disposables;
using AppCore;
using Nostromo;
using Xamarin.Forms.Xaml;

using NavigationPage = Xamarin.Forms.NavigationPage;
namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	[ViewFor(typeof(Core.GalleryCarouselPageViewModel))]
	public partial class GalleryCarouselPage : ViewPage
	{
		public GalleryCarouselPage()
		{
			InitializeComponent ();

			NavigationPage.SetHasNavigationBar (this, false);
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            // A parent that is not a View leaves frame null, so the margin line throws.
            var frame = iconShare.Parent as View;
			var padding = 0.0;

			if (Device.RuntimePlatform == Device.Android )
				padding =  Measures.StatusBarHeight;

			// Top margin is status bar height plus 5 on Android (24 gives 29), else 5.
			frame.Margin = new Thickness (frame.Margin.Left, padding+5, frame.Margin.Right, frame.Margin.Bottom);
		}

		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
			GC.Collect ();
		}

		protected override bool OnBackButtonPressed ()
		{
			// Returning true consumes the back press, so only the close button leaves the page.
			return true;
		}

		protected override void OnSizeAllocated (double width, double height)
		{
			base.OnSizeAllocated (width, height);

			(ViewModel as Core.GalleryCarouselPageViewModel).ResetPanning ();

			if(Device.RuntimePlatform == Device.Android)
			{	
				// Switching to Vertical and back ends Horizontal but makes the carousel apply an
				// orientation change after resizing.
				carousel.Orientation = CarouselViewOrientation.Vertical;
				carousel.Orientation = CarouselViewOrientation.Horizontal;
			}
		}

		async void Handle_Clicked (object sender, EventArgs e)
		{
			await Task.Delay (50);

			(ViewModel as Core.GalleryCarouselPageViewModel).CloseCommand.Execute (null);			

			NavigationPage.SetHasNavigationBar (this, true);
		}
	}
}
