/*
 * Page shown for the text opportunities view model; its code only loads the XAML layout.
 */
using EventsApp.Core;
using Nostromo;

namespace EventsApp {
    [ViewFor(typeof(OpportunitiesTextViewModel))]
    public partial class OpportunitiesTextPageView : OpportunitiesBasePageView {
        public OpportunitiesTextPageView() {
            InitializeComponent();
        }
    }
}
