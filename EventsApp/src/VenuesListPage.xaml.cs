using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// Page of a "venues" page: searchable venue rows (a row opens its venue, the marker its
    /// directions) and a map item with every venue.
    /// </summary>
    [ViewFor(typeof(VenuesListPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VenuesListPage : ViewPage
    {
        public VenuesListPage()
        {
            InitializeComponent();
            list.ItemTapped += OnItemTapped;
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            list.SelectedItem = null;
            (e.Item as VenueCellModel)?.ItemCommand?.Execute(null);
        }

        protected override void SetNavbarIcons()
        {
            base.SetNavbarIcons();
            if (ViewModel is VenuesListPageViewModel vm)
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Text = vm.Catalog.GetValue("Mappa"),
                    IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-map-marked-alt}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor)),
                    Command = ReactiveCommand.CreateFromTask(vm.OpenMap)
                });
            }
        }
    }
}
