using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    /// <summary>
    /// Picks the person of a work log "searchuser" field: a tapped row or a scanned badge fills a
    /// new work log form; the close item leaves without choosing.
    /// </summary>
    [ViewFor(typeof(WorkLogPeopleSearchViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkLogPeopleSearchPage : ViewPage
    {
        public WorkLogPeopleSearchPage()
        {
            InitializeComponent();
            list.ItemTapped += OnItemTapped;
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            list.SelectedItem = null;
            // The command (AddWorkLogUserCommand) takes the person's CorrelationId.
            if (e.Item is PersonCellModel cell)
                cell.ItemCommand?.Execute(cell.Person.CorrelationId);
        }

        protected override void SetNavbarIcons()
        {
            if (!(ViewModel is WorkLogPeopleSearchViewModel vm))
                return;

            var color = colorHelper.GetColor(ColorTheme.SecondaryColor);
            ToolbarItems.Add(new ToolbarItem
            {
                Text = vm.Catalog.GetValue("Scan"),
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-qrcode}}", 25, color),
                Command = vm.OpenBarcodeReaderCommand
            });
            ToolbarItems.Add(new ToolbarItem
            {
                Text = vm.Catalog.GetValue("Cancel"),
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-times}}", 25, color),
                Command = vm.ExitWithoutSaving
            });
        }
    }
}
