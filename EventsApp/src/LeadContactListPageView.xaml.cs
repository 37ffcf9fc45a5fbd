using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// The lead contacts (business cards): search, a row opens its card, the toolbar adds a new
    /// card or changes the order.
    /// </summary>
    [ViewFor(typeof(LeadContactListPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeadContactListPageView : ViewPage
    {
        public LeadContactListPageView()
        {
            InitializeComponent();
            list.ItemTapped += OnItemTapped;
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            list.SelectedItem = null;
            // The card's command runs OpenCardDetailCommand with the card's CorrelationId itself.
            if (e.Item is BusinessCardCellModel card)
                card.ItemCommand?.Execute(null);
        }

        protected override void SetNavbarIcons()
        {
            if (!(ViewModel is LeadContactListPageViewModel vm))
                return;

            var color = colorHelper.GetColor(ColorTheme.SecondaryColor);
            ToolbarItems.Add(new ToolbarItem
            {
                Text = vm.Catalog.GetValue("BusinessCard"),
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-plus}}", 25, color),
                Command = ReactiveCommand.CreateFromTask(vm.AddNewCard)
            });
            ToolbarItems.Add(new ToolbarItem
            {
                Text = vm.Catalog.GetValue("Order"),
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-sort-amount-down}}", 25, color),
                Command = ReactiveCommand.Create(vm.OrderMenuTapped)
            });
        }
    }
}
