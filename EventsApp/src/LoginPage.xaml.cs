/*
 * Login screen for LoginPageViewModel: it hides the navigation bar, sets a white background and
 * moves the sign-up button within its grid whenever the view model's guest-user flag changes.
 */
using System;
using Xamarin.Forms;

using EventsApp.Core;
using Nostromo;
using ReactiveUI;

using Xamarin.Essentials;
using Plugin.Media.Abstractions;


namespace EventsApp
{
    [ViewForAttribute ( typeof ( LoginPageViewModel ) )]
    public partial class LoginPage : ViewPage<LoginPageViewModel>
    {
        #region UI

        public LoginPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            this.BackgroundColor = Color.White;

            // WhenAnyValue also emits the current value, so the layout is set right away and again
            // on each later change.
            this
                .WhenAnyValue ( x => x.ViewModel.GuestUserConfigured )
                .Subscribe ( this.GuestIsAvailable );
        }

        protected override void SetNavbarIcons()
        {

        }

        #endregion

        #region Additional Handling of Interface Events

        private void GuestIsAvailable(bool available)
        {
            // With a guest available the button takes columns 0–1; otherwise columns 1–3.
            Grid.SetColumn(signupbutton, available == true ? 0 : 1);
            Grid.SetColumnSpan(signupbutton, available == true ? 2 : 3);
        }

        #endregion
    }
}
