// Stand-in for Plugin.Geolocator (package Xam.Plugin.Geolocator): the app only holds a Position.
namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}

// Namespace the app imports without using a type from it.
namespace Plugin.Geolocator
{
    internal static class NamespaceMarker { }
}
