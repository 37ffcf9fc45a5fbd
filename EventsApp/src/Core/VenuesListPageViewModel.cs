/*
 * Shows a searchable list of venues taken from the page payload. The first Appearing after Load
 * parses the payload's "venues" array into VenueModel items, maps each to a cell with a detail and
 * a navigation command, and fills Source through TextChanged(""). TextChanged filters the full
 * list by a case-insensitive title match. OpenMap asks for location permission and opens a map
 * page with every venue as a pin.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive;
using Xamarin.Essentials;
using System.Net.Http;
using Acr.UserDialogs;
using Newtonsoft.Json;
using System.Globalization;
using Nostromo;
using Nostromo.Helpers;
using Nostromo.Interfaces;
using AppCore.DeferredAppContentModule;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Nostromo.Navigation;
using EventsApp.Core.Interfaces;
using Newtonsoft.Json.Linq;
using MvvmHelpers;

namespace EventsApp.Core
{
    public class VenuesListPageViewModel : BaseSearchViewModel
    {
        /// <summary>
        /// The full unfiltered cells; Source holds only those matching the current search text.
        /// </summary>
        private List<VenueCellModel> _allItems = new List<VenueCellModel>();
        private ExtraObservableCollection<VenueCellModel> _source = new ExtraObservableCollection<VenueCellModel>();
        public ExtraObservableCollection<VenueCellModel> Source
        {
            get => _source;
            set => this.RaiseAndSetIfChanged(ref _source, value);
        }

        public DeferredAppContentModule Contents { get; set; }
        /// <summary>
        /// Raw models kept so OpenMap can build pins from them.
        /// </summary>
        List<VenueModel> venues = new List<VenueModel>();

        private AppPagesModule.AppPage _page;
        public VenuesListPageViewModel(AppCore.Interfaces.IAppCoreContext context, AppPagesModule.AppPage page) : base(context)
        {
            _page = page;
            Title = page.Title;
        }

        /// <summary>
        /// Set by Load and cleared by the first Appearing, so the payload is parsed once per Load.
        /// </summary>
        bool first;

        public override void Load()
        {
            base.Load();
            first = true;
            Title = _page.Title;
        }

        public override async Task Appearing()
        {
            if (first)
            {
                using var progressDialog = UserDialogs.Instance.Loading();
                first = false;
                await PopulateVenuesList();
            }
        }

        private async Task PopulateVenuesList()
        {
            try
            {
                // A missing "venues" key yields null through ?. and falls back to an empty list;
                // the invariant culture keeps number parsing the same on every device.
                venues = _page.Payload["venues"]?.Value<JArray>().ToObject<List<VenueModel>>(new JsonSerializer()
                {
                    Culture = CultureInfo.InvariantCulture
                }) ?? new List<VenueModel>();

                _allItems = venues.Select(c => new VenueCellModel(Contents)
                {
                    Title = c.Title,
                    Subtitle = c.Subtitle,
                    ImageKey = c.Image,
                    ItemCommand = ReactiveCommand.CreateFromTask(() => OpenLocationDetail(c.RouteTo)),
                    IconCommand = ReactiveCommand.CreateFromTask(() => OpenNavigation(c.Address)),
                    IsLocationVisible = c.Lat != 0 && c.Lon != 0
                }).ToList();
            }
            catch (Exception)
            {
            }
            // An empty filter shows every item, since any title contains "".
            TextChanged("");

        }

        public async Task OpenMap()
        {
            // Checks first and asks only when not already granted; a denial after asking ends with
            // an alert.
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
            if (status != PermissionStatus.Granted)
            {
                var result = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                status = result[Permission.Location];
            }
            if (status != PermissionStatus.Granted)
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("GeolocationMustBeActivated"));
                return;
            }
            using var progressDialog = UserDialogs.Instance.Loading("");


            // Every venue becomes a pin through a cast, including those whose location icon is
            // hidden.
            List<PinModel> pins = venues.ConvertAll(v => (PinModel)v);

            await Navigator.PushAsync(Build.ViewModel(() => new MappaVenuesPageViewModel(Context, pins)));

        }

        private async Task OpenLocationDetail(string cID)
        {
            await Pages.NavigatePage(cID, Navigator);
        }

        private async Task OpenNavigation(string address)
        {
            Nostromo.Container.Default.Resolve<IUserCommand>().OpenMapAddress(address);
        }

        /// <summary>
        /// Lower-cases both sides for a case-insensitive substring match, and ReplaceRange swaps
        /// the whole visible contents.
        /// </summary>
        public override void TextChanged(string t)
        {
            Source.ReplaceRange(_allItems
                .Where(v => v.Title.ToLower().Contains(t.ToLower())));
        }
    }
}
