// Stand-in for Plugin.ExternalMaps (package Xam.Plugin.ExternalMaps): the maps app it would open
// is shown on the screen, and the request recorded.
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Text;

namespace Plugin.ExternalMaps
{
    public static class CrossExternalMaps
    {
        public static Abstractions.IExternalMaps Current { get; } = new ExternalMapsImplementation();

        /// <summary>Every place asked for, in order.</summary>
        public static List<string> Requests { get; } = new List<string>();
    }

    class ExternalMapsImplementation : Abstractions.IExternalMaps
    {
        public Task<bool> NavigateTo(string name, double latitude, double longitude)
        {
            var request = string.Format(CultureInfo.InvariantCulture, "{0} ({1}, {2})", name, latitude, longitude);
            CrossExternalMaps.Requests.Add(request);
            Screen.Notice($"Maps app: navigate to {request}");
            return Task.FromResult(true);
        }
    }
}

namespace Plugin.ExternalMaps.Abstractions
{
    public interface IExternalMaps
    {
        Task<bool> NavigateTo(string name, double latitude, double longitude);
    }
}
