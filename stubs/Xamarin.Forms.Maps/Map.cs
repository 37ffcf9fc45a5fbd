// Stand-in for Xamarin.Forms.Maps (package Xamarin.Forms.Maps): a map that lists the region it
// shows and its pins with their positions; a tap on a pin raises the pin's MarkerClicked and,
// unless the handler hides it, shows the pin's info line on the screen.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms.Platform.Text;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        /// <summary>
        /// Both values are kept as given, whereas Xamarin.Forms.Maps clamps latitude to -90..90 and
        /// longitude to -180..180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public struct Distance
    {
        Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);

        public static Distance FromMiles(double miles) => new Distance(miles * 1609.344);
    }

    public class MapSpan
    {
        MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Position Center { get; }

        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public enum PinType
    {
        Generic,
        Place
    }

    public class PinClickedEventArgs : EventArgs
    {
        public bool HideInfoWindow { get; set; }
    }

    public class Pin : Element
    {
        public Position Position { get; set; }

        public string Label { get; set; }

        public PinType Type { get; set; }

        public event EventHandler<PinClickedEventArgs> MarkerClicked;

        internal void Click()
        {
            var args = new PinClickedEventArgs();
            MarkerClicked?.Invoke(this, args);
            if (!args.HideInfoWindow)
                Screen.Notice($"{Label} ({Position.Latitude}, {Position.Longitude})");
        }
    }

    public class Map : ContentView
    {
        readonly Label region = new Label();
        readonly StackLayout pinRows = new StackLayout();

        public Map()
        {
            Pins.CollectionChanged += (s, e) => RenderPins();
            Content = new StackLayout { Children = { region, pinRows } };
        }

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();

        /// <summary>
        /// Only stored: the text map draws no user location, whereas Xamarin.Forms.Maps shows the
        /// device's position when this is true.
        /// </summary>
        public bool IsShowingUser { get; set; }

        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
            region.Text = $"Map: {mapSpan.Center.Latitude:0.#####}, {mapSpan.Center.Longitude:0.#####} ({mapSpan.Radius.Meters / 1000:0.##} km around)";
        }

        void RenderPins()
        {
            pinRows.Children.Clear();
            foreach (var pin in Pins)
            {
                var row = new Label { Text = $"Pin: {pin.Label} ({pin.Position.Latitude}, {pin.Position.Longitude})" };
                row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(pin.Click) });
                pinRows.Children.Add(row);
            }
        }
    }
}
