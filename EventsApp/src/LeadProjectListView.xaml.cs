using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// The lead opportunities (LeadProjectCellView rows): search; a row offers to share or edit.
    /// </summary>
    [ViewFor(typeof(LeadProjectListViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeadProjectListView : ViewPage
    {
        public LeadProjectListView()
        {
            InitializeComponent();
        }

        protected override void SetNavbarIcons()
        {
            // No navbar items on the lead lists.
        }
    }
}
