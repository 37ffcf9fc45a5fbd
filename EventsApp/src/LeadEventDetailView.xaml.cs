/*
 * Code-behind for the lead event detail page: offsets the radial menu from its layout position,
 * adds a save toolbar button and, when the view model allows it, a delete button, and forwards
 * taps and the back button to the view model, ignoring repeat taps while a navigation is in
 * progress.
 */
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using ReactiveUI;
using Syncfusion.SfRadialMenu.XForms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
	[ViewFor(typeof(LeadEventDetailViewModel))]
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LeadEventDetailView : ViewPage
	{
		double radialY;
		double radialX;
		bool isGalleryTapped;
		bool isNewSurveyTapped;

		public LeadEventDetailView()
		{
			InitializeComponent();
			// Offset is half the display width less the center button radius and a 20 margin; for
			// a width of 400 and a radius of 30 that is 200 - 30 - 20 = 150.
			radialX = Measures.DisplayWidth_Dpi / 2 - radial_Menu.CenterButtonRadius - 20;
			radialY = Measures.DisplayHeight_Dpi / 2 - radial_Menu.CenterButtonRadius * 2 - 25;

			radial_Menu.TranslationX = radialX;
			radial_Menu.TranslationY = radialY;
		}

		protected override void SetNavbarIcons()
		{
			ToolbarItems.Add(new ToolbarItem
			{
				IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-save}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor) ),
				Command = ReactiveCommand.Create(() => (this.ViewModel as LeadEventDetailViewModel).SaveEvent())
			});
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Delete is offered only when the view model reports CanDelete.
			if ((this.ViewModel as LeadEventDetailViewModel).CanDelete)
				ToolbarItems.Add(new ToolbarItem
				{
					IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-trash-alt}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor) ),
					Command = ReactiveCommand.Create(() => (this.ViewModel as LeadEventDetailViewModel).DeleteEvent())
				});
		}

		async void Gallery_Tapped(object sender, EventArgs e)
		{
			if (!isGalleryTapped)
			{
				// The flag blocks a second tap from starting another gallery navigation until this
				// one completes.
				isGalleryTapped = true;
				await (this.ViewModel as LeadEventDetailViewModel).GoToGallery();
				isGalleryTapped = false;
			}
		}

		async void NewSurvey_Tapped(object sender, EventArgs e)
		{
			if (!isNewSurveyTapped)
			{
				isNewSurveyTapped = true;
				await (this.ViewModel as LeadEventDetailViewModel).CreateSurvey();
				isNewSurveyTapped = false;
			}
		}

		protected override bool OnBackButtonPressed()
		{
			(this.ViewModel as LeadEventDetailViewModel).BackButtonPressed();
			// Returning true cancels the default back navigation, so the view model's handler
			// decides what happens.
			return true;
		}
	}
}
