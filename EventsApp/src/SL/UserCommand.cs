/*
 * Carries out user actions that leave the app: email, phone, web links, other apps and maps. Most
 * methods build a URI or a location and queue the platform call on the main thread without waiting
 * for it. Exceptions thrown while building a URI are caught silently, but those raised inside the
 * queued callbacks are not. OpenMapAddress geocodes an address; on iOS it can offer a choice of
 * navigation apps, and on Android it opens the native map.
 */
using AppCore;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using DependencyAttribute = Nostromo.DependencyAttribute;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EventsApp.SL
{
    [DependencyAttribute]
    public class UserCommand : IUserCommand
    {
        #region IUserCommand

        public void OpenEmail(string email)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The address is appended without escaping.
                    Device.OpenUri(new Uri("mailto:" + email));
                });
            }
            catch (Exception ex)
            {
            }
        }

        public void OpenPhone(string phone)
        {
            try
            {
                // Only spaces are removed: "+1 555 0100" becomes "tel:+15550100", while dashes or
                // brackets stay in.
                phone = phone.Replace(" ", "");
                Device.BeginInvokeOnMainThread(() =>
                {
                    Device.OpenUri(new Uri("tel:" + phone));
                });
            }
            catch (Exception ex)
            {
            }
        }

        public void OpenUri(string link)
        {
            try
            {
                if (!link.StartsWith("http") && link.StartsWith("www")) link = $"http://{link}";

                var uri = new Uri(link);
                Device.BeginInvokeOnMainThread(() =>
                {
                    Device.OpenUri(uri);
                });
            }
            catch (Exception ex)
            {
            }
        }

        public bool OpenApp(string urlSchema)
        {
            // LaunchApp is waited for on the calling thread, so the value returned is its result;
            // the caller blocks the main thread while this runs, so it cannot wait for it.
            bool res = Container.Default.Resolve<IAppHandler>().LaunchApp(urlSchema).Result;
            return res;
        }

        public void OpenMap(string lat, string lon)
        {
            // Commas become dots, so "45,5" parses as 45.5; if parsing fails the coordinate stays
            // 0.
            double.TryParse(lat.Replace(',', '.'), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double dLat);
            double.TryParse(lon.Replace(',', '.'), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double dLong);
            Location location = new Location(dLat, dLong);
            // The map request is started on the main thread without blocking the caller.
            Device.BeginInvokeOnMainThread(async () => await Map.OpenAsync(location));
        }

        private async Task NavigateTo(string address)
        {
            // Only the first geocoding result is used, and an address with no result opens
            // nothing.
            var locations = await Geocoding.GetLocationsAsync(address);
            var location = locations?.FirstOrDefault();

            if (location != null)
            {
                var placemarks = await Geocoding.GetPlacemarksAsync(location.Latitude, location.Longitude);
                var placemark = placemarks?.FirstOrDefault();
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        await SelectNavigationApp(placemark, address);
                        break;
                    case Device.Android:
                        await UseNativeMapApp(placemark);
                        break;
                    // Windows platforms throw; any other unlisted platform does nothing.
                    case "WinPhone":
                    case "Windows":
                        throw new NotImplementedException("Funzione non completamente implementata su windows");
                }
            }
        }

        private async Task UseNativeMapApp(Placemark location)
        {
            var options = new MapLaunchOptions { NavigationMode = NavigationMode.Driving, Name = location.FeatureName };
            await Map.OpenAsync(location, options);
        }

        private async Task SelectNavigationApp(Placemark location, string address)
        {
            bool canOpen = await Launcher.CanOpenAsync("comgooglemaps://");

            if (canOpen)
            {
                var catalog = EventsApp.App.MainContext.ResolveModule<IAppCatalog>();
                // The two options are shown upper-cased, so they are compared ignoring case;
                // choosing Cancel matches neither branch, and nothing opens.
                var navigationApp = await Acr.UserDialogs.UserDialogs.Instance.ActionSheetAsync(catalog.GetValue("SELECT_APPLICATION"),
                    catalog.GetValue("Cancel"),
                    null,
                    null,
                    catalog.GetValue("MAPS").ToUpper(),
                    catalog.GetValue("GOOGLE_MAPS").ToUpper());
                if (navigationApp.Equals(catalog.GetValue("GOOGLE_MAPS"), StringComparison.OrdinalIgnoreCase))
                {
                    // The address is inserted into the query string without URL encoding.
                    await Launcher.OpenAsync($"comgooglemaps://?q={address}");
                }
                else if (navigationApp.Equals(catalog.GetValue("MAPS"), StringComparison.OrdinalIgnoreCase))
                {
                    await UseNativeMapApp(location);
                }
            }
            else
            {
                await UseNativeMapApp(location);
            }
        }

        public void OpenMapAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                // The task from NavigateTo is not awaited, so its exceptions never reach this
                // caller.
                NavigateTo(address);
            });
        }

        public void OpenInMainThread(Action action)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The action runs later on the main thread, and the caller is not told when it
                // finishes.
                action();
            });
        }

        #endregion IUserCommand
    }
}
