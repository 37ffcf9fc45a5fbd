/*
 * Keeps the accept button disabled until the scroll view reaches the bottom; appearing resets the
 * button, and both scroll events and the tap handler re-run one end-of-scroll check.
 */
using System;
using EventsApp.Core;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ViewFor(typeof(PrivacyViewModel))]
    public partial class PrivacyPage : ViewPage
    {
        public PrivacyPage()
        {
            InitializeComponent();

            scrollView.IsClippedToBounds = true;
        }
        protected override void SetNavbarIcons() { }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Disabled on each appearance; the check below re-enables it at once if the content
            // already fits in view, since the end offset is then zero or negative.
            acceptButton.IsEnabled = false;
            CheckIfScrollIsAtEnd();
            scrollView.Scrolled += (sender, e) =>
            {
                CheckIfScrollIsAtEnd();
            };
        }

        void OnScrollTapped(object sender, EventArgs args)
        {
            scrollView.ScrollToAsync(scrollView.Content, ScrollToPosition.End, true);
            CheckIfScrollIsAtEnd();
        }

        private void CheckIfScrollIsAtEnd()
        {
            // Largest reachable scroll offset, for example content 1000, view 600, padding 10 and
            // 10, no margins gives 380.
            var scrollEnd = scrollView.ContentSize.Height - scrollView.Height - (scrollView.Padding.Top + scrollView.Padding.Bottom) - (scrollView.Content.Margin.Top + scrollView.Content.Margin.Bottom);
            // Only ever enables the button; nothing here disables it again.
            if (scrollEnd <= scrollView.ScrollY)
                acceptButton.IsEnabled = true;
        }

    }
}
