/*
 * Code-behind for a map page: it pushes the view model's pin collection into the map control,
 * zooms to a tapped pin and asks the view model for that pin's details, and hides the detail card
 * before opening the detail or an external map.
 */
using EventsApp.Core;
using EventsApp.Core.Helpers;
using System;
using Xamarin.Forms;
using Nostromo;
using Xamarin.Forms.Maps;
using System.Reactive.Linq;
using ReactiveUI;

namespace EventsApp
{
    [ViewFor(typeof(MappaPageViewModel))]
    public partial class MappaPage : ViewPage<MappaPageViewModel>
    {
        public MappaPage()
        {
            InitializeComponent();
            // This watches the ViewModel.MapPins chain, so it fires when either reference is
            // replaced, not when items inside the collection change.
            this.WhenAnyValue(x => x.ViewModel.MapPins).Subscribe(x => MapPins_CollectionChanged());

        }

        protected override void SetNavbarIcons()
        {
        }

        void MapPins_CollectionChanged()
        {
            MyMap.UpdatePins(this.ViewModel.MapPins);
        }

        void Handle_OnPinTapEvent(object sender, EventsApp.Core.MapPin pin)
        {
            // A tapped pin becomes the centre of a view with a one-mile radius.
            MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(pin.Lat, pin.Lon), Distance.FromMiles(1)));
            ViewModel.UpdatePinDetail(pin.CorrelationId);
        }

        void Handle_Icon_Tapped(object sender, EventArgs e)
        {
            this.ViewModel.ShowDetail = false;
            // Clears the map's selected pin along with the hidden card.
            MyMap.CallResetSelected();
        }

        void Handle_Card_Tapped(object sender, EventArgs e)
        {
            this.ViewModel.ShowDetail = false;
            // The handler returns at once, while navigation is awaited on the main thread.
            Device.BeginInvokeOnMainThread(async () => {
                await this.ViewModel.OpenDetail();
            });

        }

        void Handle_GoToMap_Tapped(object sender, EventArgs e)
        {
            this.ViewModel.ShowDetail = false;
            Device.BeginInvokeOnMainThread(async () => {
                await this.ViewModel.OpenExternalMap();
            });

        }
    }
}
