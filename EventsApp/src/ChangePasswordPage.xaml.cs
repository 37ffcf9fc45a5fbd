/*
 * Code-behind for the change-password screen, tied to ChangePasswordViewModel through the ViewFor
 * attribute; it loads compiled XAML and overrides navbar icon setup to add none.
 */
using EventsApp.Core;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ViewFor(typeof(ChangePasswordViewModel))]
    public partial class ChangePasswordPage : ViewPage
    {
        public ChangePasswordPage()
        {
            InitializeComponent();
        }
        protected override void SetNavbarIcons()
        {
            // No navbar on this page.
        }

        protected override void OnAppearing()
        {
            // Only defers to ViewPage; the override adds nothing of its own.
            base.OnAppearing();
        }
    }
}
