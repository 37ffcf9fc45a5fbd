/*
 * Code-behind for a Xamarin.Forms page that shows a lead's business card. It places two Syncfusion
 * radial menus at the screen's lower corners, binds menu items and tap gestures to view-model
 * navigation and sharing, and adds a save button to the toolbar. Each action runs through an async
 * method guarded by its own bool flag, so a second tap while the first call is still being awaited
 * is ignored. Tap handlers are attached in OnAppearing and detached in OnDisappearing. Opening
 * either radial menu closes the other one.
 */
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using PeldeTia;
using Nostromo;
using ReactiveUI;
using Syncfusion.SfRadialMenu.XForms;
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace EventsApp
{
    [ViewFor(typeof(LeadBusinessCardDetailViewModel))]
    public partial class LeadBusinessCardDetailView : ViewPage
    {
        private TapGestureRecognizer shareTapped;
        private TapGestureRecognizer galleryTapped;
        public LeadBusinessCardDetailView()
        {
            InitializeComponent();
            // Both menus are sized from radial_Menu_Right's CenterButtonRadius, and x_left is the
            // mirror of x_right. For example, with a width of 400, a height of 800 and a radius of
            // 30, x_right is 150, x_left is -150 and pos_y is 400 - 60 - 25 = 315.
            var pos_y = (Measures.DisplayHeight_Dpi / 2) - (radial_Menu_Right.CenterButtonRadius * 2) - 25;
            var x_right = (Measures.DisplayWidth_Dpi / 2) - radial_Menu_Right.CenterButtonRadius - 20;
            var x_left = -(Measures.DisplayWidth_Dpi / 2) + radial_Menu_Right.CenterButtonRadius + 20;


            radial_Menu_Right.Point = new Point(x_right, pos_y);
            radial_Menu_Left.Point = new Point(x_left, pos_y);
            
            // The recognizers are created only once, here, but their Tapped handlers are attached
            // only while the page is visible (see OnAppearing/OnDisappearing).
            shareTapped = new TapGestureRecognizer();
            share_contact.GestureRecognizers.Add(shareTapped);
            
            galleryTapped = new TapGestureRecognizer();
            gallery.GestureRecognizers.Add(galleryTapped);

            list_events.Command = ReactiveCommand.CreateFromTask(() => GoToListEvents());
            new_event.Command = ReactiveCommand.CreateFromTask(() => NewEvent());
            new_visit.Command = ReactiveCommand.CreateFromTask(() => NewVisit());
            new_opportunity.Command = ReactiveCommand.CreateFromTask(() => NewOpportunity());
            // This button shares NewOpportunity with new_opportunity, so the
            // isNewOpportunityTapped flag also blocks a tap on one button while the other's
            // navigation is still running.
            simple_new_opportunity.Command = ReactiveCommand.CreateFromTask(() => NewOpportunity());
        }

        protected override void SetNavbarIcons()
        {
            // Unlike the other actions, this command is synchronous and has no tap flag; it casts
            // ViewModel to call SaveChanges directly.
            ToolbarItems.Add(new ToolbarItem()
            {
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-save}}", 25f, colorHelper.GetColor(ColorTheme.SecondaryColor), "", FontAttributes.None),
                Command = ReactiveCommand.Create(() => ((LeadBusinessCardDetailViewModel)ViewModel).SaveChanges())
            });
        }

		/// <summary>
		/// Set before the awaited navigation and cleared after it, so repeated taps during
		/// navigation do nothing.
		/// </summary>
		bool isListTapped = false;
		async Task GoToListEvents()
		{
			if (!isListTapped)
			{
				isListTapped = true;
				await ((LeadBusinessCardDetailViewModel)ViewModel).NavToEventsList();
				isListTapped = false;
			}
		}

		bool isNewEventTapped = false;
		async Task NewEvent()
		{
			if (!isNewEventTapped)
			{
				isNewEventTapped = true;
				await ((LeadBusinessCardDetailViewModel)ViewModel).NavToCreateEventVisit();
				isNewEventTapped = false;
			}
		}

		bool isNewVisitTapped = false;
		async Task NewVisit()
		{
			if (!isNewVisitTapped)
			{
				isNewVisitTapped = true;
                // Passing true makes the same view-model call used by NewEvent create a visit
                // instead.
                await ((LeadBusinessCardDetailViewModel)ViewModel).NavToCreateEventVisit(true);
				isNewVisitTapped = false;
			}
		}

		bool isNewOpportunityTapped = false;
		async Task NewOpportunity()
		{
			if (!isNewOpportunityTapped)
			{
				isNewOpportunityTapped = true;
				await ((LeadBusinessCardDetailViewModel)ViewModel).NavToCreateProject();
				isNewOpportunityTapped = false;
			}
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing in OnDisappearing keeps exactly one handler
            // attached each time the page reappears.
            shareTapped.Tapped += ShareTapped_Tapped;
            galleryTapped.Tapped += GalleryTapped_Tapped;
        }

        protected override void OnDisappearing()
        {
            shareTapped.Tapped -= ShareTapped_Tapped;
            galleryTapped.Tapped -= GalleryTapped_Tapped;
            base.OnDisappearing();
        }
        bool isShareTapped = false;
        /// <summary>
        /// async void is required because this method is an event handler; the flag is what stops
        /// overlapping share calls.
        /// </summary>
        private async void ShareTapped_Tapped(object sender, EventArgs e)
        {
            if (!isShareTapped)
            {
                isShareTapped = true;
                await ((LeadBusinessCardDetailViewModel)ViewModel).ShareContact();
                isShareTapped = false;
            }
        }

        bool isGalleryTapped = false;
        private async void GalleryTapped_Tapped(object sender, EventArgs e)
        {
            if (!isGalleryTapped)
            {
                isGalleryTapped = true;
                await ((LeadBusinessCardDetailViewModel)ViewModel).NavToGalleryFilters();
                isGalleryTapped = false;
            }
        }

        void Handle_opening_left(System.Object sender, Syncfusion.SfRadialMenu.XForms.OpeningEventArgs e)
        {
            // Only one radial menu is open at a time, because opening the left one closes the
            // right one.
            if (radial_Menu_Right.IsOpen)
                radial_Menu_Right.Close();
        }

        void Handle_opening_right(System.Object sender, Syncfusion.SfRadialMenu.XForms.OpeningEventArgs e)
        {
            // Mirror of Handle_opening_left: opening the right menu closes the left one.
            if (radial_Menu_Left.IsOpen)
                radial_Menu_Left.Close();
        }
    }
}
