/*
 * A Xamarin.Forms map that keeps its own list of MapPin items beside the built-in Pins and turns
 * marker taps into MapPin events. UpdatePins rebuilds both collections together and links each Pin
 * to its item through BindingContext. CenterToPinsAndUserPosition then frames the current pins.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EventsApp.Core;
using Xamarin.Forms.Maps;

namespace EventsApp
{
    public class CustomMap : Xamarin.Forms.Maps.Map
    {
        /// <summary>
        /// Holds the MapPin models in the same order as the Pins built from them.
        /// </summary>
        readonly ObservableCollection<MapPin> _items = new ObservableCollection<MapPin>();

        public CustomMap()
        {
        }

        public event EventHandler<MapPin> OnPinTapEvent;

        public void OnPinTap(string correlationId)
        {
            if (OnPinTapEvent != null)
            {
                // Falls back to a null pin when no item has this CorrelationId, and handlers get
                // that null.
                var currentPin = Items.FirstOrDefault(f => f.CorrelationId == correlationId);
                OnPinTapEvent(this, currentPin); 
            }
        }

        /// <summary>
        /// Set from outside; CallResetSelected does nothing while this is null.
        /// </summary>
        public Action ResetRendererSelected { get; set; }

        public void CallResetSelected()
        {
            ResetRendererSelected?.Invoke();
        }

        public ObservableCollection<MapPin> Items => _items;

        public void UpdatePins(IEnumerable<MapPin> items)
        {
            // Both collections are cleared first so Items and Pins stay matched after a rebuild.
            Pins.Clear();
            Items.Clear();

            foreach (var item in items)
            {
                Items.Add(item);

                var placePin = new Xamarin.Forms.Maps.Pin()
                {
                    Position = new Position(item.Lat, item.Lon),
                    Label = item.Label,
                    Type = PinType.Place,
                    BindingContext = item
                };
                placePin.MarkerClicked += (s, e) =>
                {
                    // Stops the map's default info window from opening on tap.
                    e.HideInfoWindow = true;

                    var pin = (s as Xamarin.Forms.Maps.Pin);

                    OnPinTapEvent?.Invoke(this, pin.BindingContext as MapPin);
                };

                Pins.Add(placePin);
            }
        }

        public void CenterToPinsAndUserPosition()
        {
            List<double> latitudes = new List<double>();
            List<double> longitudes = new List<double>();

            // Only pin positions are gathered here; no other location is added.
            if (Pins != null)
            {
                foreach (var pin in Pins)
                {
                    latitudes.Add(pin.Position.Latitude);
                    longitudes.Add(pin.Position.Longitude);
                }
            }

            // With no pins the method returns and the map is not moved.
            if (latitudes.Count == 0)
                return;

            var minLat = latitudes.Min();
            var maxLat = latitudes.Max();

            var minLong = longitudes.Min();
            var maxLong = longitudes.Max();

            // Midpoint of the pins' bounding box, e.g. pins at (0,0) and (2,4) give a centre of
            // (1,2).
            var latDistance = (minLat + maxLat) / 2;
            var longDistance = (minLong + maxLong) / 2;
            
            // The radius is the distance in kilometres between the box's south-west and north-east
            // corners.
            var distance = DistanceCalculation.GeoCodeCalc.CalcDistance(minLat, minLong, maxLat, maxLong, DistanceCalculation.GeoCodeCalcMeasurement.Kilometers);

            this.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(latDistance, longDistance), Distance.FromKilometers(distance)));
        }
    }
}
