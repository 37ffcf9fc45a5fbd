// Stand-in for Xamarin.Essentials (package Xamarin.Essentials; its netstandard build throws on every
// device call): the members the app calls. The display density is the setting
// EVENTSAPP_DISPLAY_DENSITY (default 1); the app's folders lie under EVENTSAPP_DATA_DIR (default
// the user's local application data folder, EventsApp); addresses are geocoded by the events server
// (EVENTSAPP_SERVER_URL); what would open another app (maps, a link, a share) is recorded and shown
// on the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Xamarin.Essentials
{
    public struct DisplayInfo
    {
        public DisplayInfo(double density)
        {
            Density = density;
        }

        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// The density comes from the setting, not from a screen: a value that does not parse in
        /// invariant culture, or is zero or negative, gives 1, so "2,5" gives 1 while "2.5" gives
        /// 2.5.
        /// </summary>
        public static DisplayInfo MainDisplayInfo =>
            new DisplayInfo(double.TryParse(Environment.GetEnvironmentVariable("EVENTSAPP_DISPLAY_DENSITY"), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 1);
    }

    public struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform iOS { get; } = new DevicePlatform(Device.iOS);

        public bool Equals(DevicePlatform other) => string.Equals(name, other.name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => name?.GetHashCode() ?? 0;

        public override string ToString() => name ?? "Unknown";

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);

        internal static DevicePlatform Create(string name) => new DevicePlatform(name);
    }

    public static class DeviceInfo
    {
        /// <summary>The platform Xamarin.Forms runs on.</summary>
        public static DevicePlatform Platform => DevicePlatform.Create(Device.RuntimePlatform);

        /// <summary>The version of the operating system.</summary>
        public static Version Version => Environment.OSVersion.Version;
    }

    public static class FileSystem
    {
        static string Folder(params string[] parts)
        {
            var root = Environment.GetEnvironmentVariable("EVENTSAPP_DATA_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EventsApp");
            var path = Path.Combine(new[] { root }.Concat(parts).ToArray());
            // Each read of a folder creates it if it is missing, where Essentials returns the
            // platform's own app folders.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string AppDataDirectory => Folder("files");

        public static string CacheDirectory => Folder("cache");
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}, {1}", Latitude, Longitude);
    }

    public class Placemark
    {
        public Location Location { get; set; }

        public string FeatureName { get; set; }
    }

    public enum NavigationMode
    {
        None,
        Driving
    }

    public class MapLaunchOptions
    {
        public string Name { get; set; }

        public NavigationMode NavigationMode { get; set; }
    }

    /// <summary>Shows what another app (maps, a link, a share) is asked to do.</summary>
    static class OtherApps
    {
        internal static void Record(string request) => Screen.Notice(request);
    }

    public static class Map
    {
        public static Task OpenAsync(Location location)
        {
            OtherApps.Record($"Maps app: {location}");
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Placemark placemark, MapLaunchOptions options)
        {
            var navigation = options.NavigationMode == NavigationMode.None ? "" : $", {options.NavigationMode.ToString().ToLowerInvariant()} directions";
            OtherApps.Record($"Maps app: {options.Name ?? placemark.FeatureName} ({placemark.Location}){navigation}");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// An address written as coordinates ("45.46, 9.19") gives its location; any other is looked up
    /// at the events server's /geocoding (EVENTSAPP_SERVER_URL, default http://127.0.0.1:5080/),
    /// which knows the places of its gazetteer; a location's placemark is named by its coordinates.
    /// </summary>
    public static class Geocoding
    {
        public static async Task<IEnumerable<Location>> GetLocationsAsync(string address)
        {
            var parts = (address ?? "").Split(',');
            if (parts.Length == 2
                && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                return new[] { new Location(latitude, longitude) };
            }
            var server = new Uri(Environment.GetEnvironmentVariable("EVENTSAPP_SERVER_URL") ?? "http://127.0.0.1:5080/");
            using (var client = new HttpClient())
            {
                var found = JArray.Parse(await client.GetStringAsync(new Uri(server, "geocoding?address=" + Uri.EscapeDataString(address ?? ""))));
                if (found.Count == 0)
                    Screen.Notice($"Geocoding: no place found for \"{address}\"");
                return found.Select(l => new Location((double)l["Latitude"], (double)l["Longitude"])).ToList();
            }
        }

        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            var location = new Location(latitude, longitude);
            // Only Location and FeatureName are filled, with the coordinates as the name, whereas
            // the platform geocoder behind Essentials fills in place details such as locality and
            // country.
            return Task.FromResult<IEnumerable<Placemark>>(new[] { new Placemark { Location = location, FeatureName = location.ToString() } });
        }
    }

    public static class Launcher
    {
        /// <summary>Schemes this machine has an app for.</summary>
        static readonly string[] schemes = { "http", "https", "mailto", "tel", "sms", "geo", "file" };

        public static Task<bool> CanOpenAsync(string uri)
        {
            // The answer comes from the fixed scheme list without asking the system, where
            // Essentials asks the platform whether an installed app handles the uri; a relative or
            // unparsable uri gives false here.
            return Task.FromResult(Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && schemes.Contains(parsed.Scheme));
        }

        public static Task OpenAsync(string uri)
        {
            OtherApps.Record($"Open: {uri}");
            return Task.CompletedTask;
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath, string contentType)
        {
            FullPath = fullPath;
            ContentType = contentType;
        }

        public string FullPath { get; }

        public string ContentType { get; }
    }

    public class ShareFileRequest
    {
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            OtherApps.Record($"Share: {request.File.FullPath} ({request.File.ContentType})");
            return Task.CompletedTask;
        }
    }
}
