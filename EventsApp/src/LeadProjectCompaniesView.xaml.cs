using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// The user's companies; a row starts the new opportunity under that company.
    /// </summary>
    [ViewFor(typeof(LeadProjectCompaniesViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeadProjectCompaniesView : ViewPage
    {
        public LeadProjectCompaniesView()
        {
            InitializeComponent();
        }

        protected override void SetNavbarIcons()
        {
            // No navbar items on the lead lists.
        }
    }
}
