/*
 * Code-behind for an opportunity page that sets up iOS safe-area, navigation-bar and
 * scroll-clipping behaviour, adds a close toolbar button through the base page's navbar hook, and
 * adds a delete button once the bound view model reports it is editing; both buttons call into the
 * view model as OpportunitiesBasePageViewModel.
 */
using EventsApp.Core;
using ReactiveUI;
using PeldeTia;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

using NavigationPage = Xamarin.Forms.NavigationPage;
namespace EventsApp
{
    public partial class OpportunitiesBasePageView : ViewPage
    {
        public OpportunitiesBasePageView()
        {
            InitializeComponent();
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            NavigationPage.SetHasNavigationBar(this, true);

            scrollView.IsClippedToBounds = true;
        }

        protected override void SetNavbarIcons()
        {
            var toolbarItems = ToolbarItems;
            var backButton = new ToolbarItem();

            backButton.IconImageSource = Utils.GetImageSource("{{fal-times}}", 25, colorHelper.GetColor(EventsApp.Core.Interfaces.ColorTheme.SecondaryColor));
            // The view model is looked up when the button is tapped, so the command acts on
            // whatever model is bound at that moment.
            backButton.Command = ReactiveCommand.Create(() => (ViewModel as OpportunitiesBasePageViewModel).CloseOpportunity());

            toolbarItems.Add(backButton);
        }

        public View AnswerContainer
        {
            get => answersContainer.Content;
            set
            {
                // Clearing first makes reassigning the same view still register as a content
                // change.
                answersContainer.Content = null;
                answersContainer.Content = value;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A missing or differently typed view model gives null, which ?? false treats as not
            // editing.
            if ((ViewModel as OpportunitiesBasePageViewModel)?.IsEditing ?? false)
            {
                var toolbarItems = ToolbarItems;
                var deleteButton = new ToolbarItem();

                deleteButton.IconImageSource = Utils.GetImageSource("{{fal-trash-alt}}", 25, colorHelper.GetColor(EventsApp.Core.Interfaces.ColorTheme.SecondaryColor));
                deleteButton.Command = ReactiveCommand.Create(() => (ViewModel as OpportunitiesBasePageViewModel).DeleteOpportunity());

                toolbarItems.Add(deleteButton);
            }
        }
    }
}
