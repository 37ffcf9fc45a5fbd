/*
 * Shows a list of PinModel venues as map pins and a detail panel for the selected one. The
 * constructor turns each PinModel into a MapPin, using the theme's primary color when a pin has no
 * color of its own. UpdatePinDetail records the selected pin's id and fills the title, image and
 * visibility of the detail panel. OpenVenueDetail and OpenExternalMap then use that stored id, so
 * one of them works only after a pin has been selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using Newtonsoft.Json.Linq;
using Nostromo.Attributes;
using Nostromo.Navigation;
using Nostromo.ViewModels;
using ReactiveUI;
using Rg.Plugins.Popup.Extensions;
using UserDialogs = Acr.UserDialogs.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using Plugin.ExternalMaps;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Reactive.Subjects;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System.Reactive.Disposables;
using EventsApp.API;
using EventsApp.Core.Interfaces;
using Plugin.ExternalMaps.Abstractions;
using Acr.UserDialogs;
using System.Reactive;

namespace EventsApp.Core
{
    [PageViewModel(Route = "//map", Title = "Venues", Parameter = typeof(List<PinModel>))]
    public class MappaPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Empty until UpdatePinDetail runs. The two navigation methods look the pin up by this id.
        /// </summary>
        internal string _idSelectedPin;
        private bool showDetail;
        private string detailTitle;
        private string detailImage;
        private List<MapPin> mapPins;
        private Position userPosition;
        /// <summary>
        /// The original pin models, kept so detail, venue and external map lookups can read fields
        /// that MapPin does not carry.
        /// </summary>
        internal readonly List<PinModel> items;
        public DeferredAppContentModule Content { get; set; }

        public ICommand OpenVenueDetailCommand { get; set; }
        public IColorModule ColorModule { get; set; }

        public bool ShowDetail { get => showDetail; set => this.RaiseAndSetIfChanged(ref showDetail, value); }
        public string DetailTitle { get => detailTitle; set => this.RaiseAndSetIfChanged(ref detailTitle, value); }
        public string DetailImage { get => detailImage; set => this.RaiseAndSetIfChanged(ref detailImage, value); }

        public virtual void UpdatePinDetail(string correlationId)
        {
            var detailPin = items.FirstOrDefault(i => i.CorrelationId == correlationId);

            _idSelectedPin = detailPin.CorrelationId;
            DetailTitle = detailPin.Title;
            // A non-empty image name is resolved to a local path. A result starting with "fa" is
            // wrapped, so "fa-x" becomes "[[fa-x]]".
            var img = !string.IsNullOrEmpty(detailPin.Image) ? Content.GetLocalPath(detailPin.Image) : null;
            if (img?.StartsWith("fa") == true)
                img = "[[" + img + "]]";
            DetailImage = img;
            ShowDetail = true;
        }

        public List<MapPin> MapPins { get => mapPins; set => this.RaiseAndSetIfChanged(ref mapPins, value); }
        public Position UserPosition { get => userPosition; set => this.RaiseAndSetIfChanged(ref userPosition, value); }

        public MappaPageViewModel(
            IAppCoreContext context,
            List<PinModel> items)
            : base(context)
        {
            this.items = items;

            Title = Catalog.GetValue("Venues");
            ShowDetail = false;
            OpenVenueDetailCommand = ReactiveCommand.CreateFromTask(OpenVenueDetail);

            // A null or empty list gives an empty pin list rather than null, so bindings always
            // get a list.
            if (items != null && items.Any())
            {
                MapPins = new List<MapPin>(items.Select(i => new MapPin
                {
                    Color = i.Color ?? ColorModule.GetHexColorString(ColorTheme.PrimaryColor),
                    Lat = i.Lat,
                    Lon = i.Lon,
                    CorrelationId = i.CorrelationId,
                    Label = i.Title
                }).ToList());
            }
            else
            {
                MapPins = new List<MapPin>();
            }
        }

        private async Task OpenVenueDetail()
        {
            // The route is "ven," followed by the selected pin's id, for example "ven,42" for id
            // 42.
            await Pages.NavigatePage($"ven,{_idSelectedPin}", Navigator);
        }

        public virtual void SetMapPins(List<PinModel> items)
        {
        }

        public virtual async Task OpenDetail()
        {
        }

        public virtual async Task OpenExternalMap()
        {
            var map = items.FirstOrDefault(i => i.CorrelationId == _idSelectedPin);
            // The pin's Subtitle becomes the place name passed to the external maps app, together
            // with its coordinates.
            await CrossExternalMaps.Current.NavigateTo(map.Subtitle, map.Lat, map.Lon);
        }
    }

    /// <summary>
    /// Holds the data the map view needs for one marker. CorrelationId connects it back to its
    /// PinModel in items.
    /// </summary>
    public class MapPin
    {
        public string CorrelationId { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Color { get; set; }
        public string Label { get; set; }
    }

}
