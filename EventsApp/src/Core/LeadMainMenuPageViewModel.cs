/*
 * Builds the lead-generation main menu from its page payload. Entries in "cells" become cell view
 * models unless they set "enabled" to false. The "myCompanies" map is parsed and stored on
 * LeadModule. NavigateTo maps route names to lead pages and hands unknown routes to Pages. The map
 * route first needs location permission, then turns every business card of the module into a pin.
 */
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.Services;
using MvvmHelpers;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using ReactiveUI;
using Rg.Plugins.Popup.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using AppCore.DeferredAppContentModule;
using AppCore;
using Xamarin.Forms;

namespace EventsApp.Core
{
	public class LeadMainMenuPageViewModel : ListBaseViewModel
	{
		public LeadGenerationModule LeadModule { get; set; }

		DynamicListSource _dynControls;
		public DynamicListSource DynControls { get => _dynControls; set => this.RaiseAndSetIfChanged(ref _dynControls, value); }

		readonly AppPage _page;
		private string _moduleId;


		public LeadMainMenuPageViewModel(IAppCoreContext context, AppPage page) : base(context)
		{
			_page = page;
			Title = page.Title;
		}

		/// <summary>
		/// Makes the menu build only on the first appearance.
		/// </summary>
		private bool first = true;
		public override async Task Appearing()
		{
			await base.Appearing();
			if (first)
			{
				// The module id read here is later passed to the projects, events and map pages.
				_moduleId = _page.Payload["moduleId"]?.ToString();
				using (UserDialogs.Instance.Loading(""))
				{
					var controls = new List<BaseCellViewModel>();
					try
					{
						foreach (var item in _page.Payload["cells"])
						{
							// A cell with no "enabled" value counts as enabled.
							bool enabled = item["enabled"]?.ToObject<bool>() ?? true;
							if (enabled)
							{
								controls.Add(ConvertCellToVM(item));
							}
						}
						DynControls = new DynamicListSource(controls);
                        LeadModule.MyCompanies = GetMyCompanies();
					}
					catch (Exception)
					{
						// On any error the menu and company map are left unset, and the build is
						// not retried on later appearances.
						first = false;
					}
				}
				first = false;
			}
		}

        /// <summary>
        /// Upper-cases the whole JSON text before parsing, so keys and values both come out in
        /// upper case; for example {"a":"b"} gives {"A":"B"}. Returns null on any failure,
        /// including a missing "myCompanies" entry.
        /// </summary>
        private Dictionary<String, String> GetMyCompanies()
        {

            try
            {
                var cc = _page.Payload["myCompanies"];
                var gg = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, String>>(cc.ToString().ToUpper());

                return gg;
            }

            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Ignores empty routes. Known routes build a page that is pushed after the loading dialog
        /// closes in finally. Other routes go to Pages.NavigatePage. When no page results, as with
        /// the default route or a denied map, the method waits 2 seconds before returning.
        /// </summary>
        protected override async Task NavigateTo(String routeTo, String buttonId, String overrideChannel, string buttonTitle = "")
		{
			if (!String.IsNullOrEmpty(routeTo))
			{

				var load = UserDialogs.Instance.Loading("");
				BaseViewModel page = null;
				try
				{
					switch (routeTo)
					{
						case "contactlist":
							page = Build.ViewModel(() => new LeadContactListPageViewModel(Context, _page.Title, _page.Payload));
							break;
						case "projects":
                            page = Build.ViewModel(() => new LeadProjectListViewModel(Context, _page.Title, _moduleId));
							break;
						case "map":
							page = await GoToMap();
							break;
						case "events":
							page = Build.ViewModel(() => new LeadEventsListViewModel(Context, _page.Title, _moduleId, _page.Payload, null));
							break;
						default:
							await Pages.NavigatePage(routeTo, Navigator);
							break;
					}
				}
				finally
				{
					load.Dispose();
				}
				if (page != null)
				{
					await Navigator.PushAsync(page);
				}
				else
				{
					await Task.Delay(2000);
				}		
			}
		}

		/// <summary>
		/// Requests location permission only when it is not already granted. If it is still not
		/// granted, it alerts and returns null. Otherwise every business card becomes a black pin
		/// titled with name and surname and subtitled with the company.
		/// </summary>
		private async Task<BaseViewModel> GoToMap()
		{
			var check = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
			if (check != PermissionStatus.Granted)
			{
				var permission = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
				check = permission[Permission.Location];
			}
			if (check != PermissionStatus.Granted)
			{
				await UserDialogs.Instance.AlertAsync(Catalog.GetValue("GeolocationMustBeActivated"));
				return null;
			}
			var allContacts = await LeadModule.GetAllBusinessCard(_moduleId);
			var contactsPin = allContacts.Select(b => new PinModel
			{
				Color = "000000",
				CorrelationId = b.CorrelationId,
				Lat = b.Latitude,
				Lon = b.Longitude,
				RouteTo = "maps",
				Title = b.Name + " " + b.Surname,
				Subtitle = b.Company
			})
			.ToList();

			var page = Build.ViewModel(() => new MappaLeadPageViewModel(Context, contactsPin, _page.Payload));
			return page;
		}

	}
}
