using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// Registration form (route //registration): its fields and save button are cells of the list.
    /// </summary>
    [ViewFor(typeof(RegistrationViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationPage : ViewPage
    {
        public RegistrationPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No navbar: the user is not signed in yet.
        /// </summary>
        protected override void SetNavbarIcons()
        {
        }
    }
}
