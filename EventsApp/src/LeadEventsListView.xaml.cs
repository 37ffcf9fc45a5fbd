/*
 * Shows the lead events list page and, once bound to its view model, puts a single filter item in
 * the toolbar.
 */
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// The lead meetings and visits (LeadContactEventCellView rows): search, and a filter item
    /// for all / events / visits.
    /// </summary>
    [ViewFor(typeof(LeadEventsListViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeadEventsListView : ViewPage
    {
        public LeadEventsListView()
        {
            InitializeComponent();
        }

        protected override void SetNavbarIcons()
        {
            // Without a LeadEventsListViewModel as ViewModel, no toolbar item is added.
            if (!(ViewModel is LeadEventsListViewModel vm))
                return;

            // The item binds the view model's existing FilterListCommand instead of wrapping a
            // method in a new command.
            ToolbarItems.Add(new ToolbarItem
            {
                Text = vm.Catalog.GetValue("Filter"),
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-filter}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor)),
                Command = vm.FilterListCommand
            });
        }
    }
}
