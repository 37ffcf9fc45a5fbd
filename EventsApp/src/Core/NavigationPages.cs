/*
 * Turns page identifiers and route strings into view models and drives navigation with them.
 * NavigatePage reads the route's prefix ("!", "http:", "https:", "external:", "internal:",
 * "video:", "alert:"). It then opens something outside the app, shows an alert, or asks
 * GetPageViewModel for a view model to push or to set as root. GetPageViewModel tries the
 * registered static resolvers first, then the "//" internal pages, then fetches the AppPage and
 * builds a view model from its PageType. Page types that act on their own, such as modals,
 * redirects and app launches, return the shared UnhandledViewModel sentinel so callers push
 * nothing. A static BehaviorSubject carries routes from notifications to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AppCore;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using AppCore.Interfaces;
using Acr.UserDialogs;
using ReactiveUI;
using Xamarin.Forms;
using System.Reactive.Subjects;
using AppPagesModule;
using System.Reactive.Linq;
using ServerSentEvents;
using System.Net.Http;
using CarouselView.FormsPlugin.Abstractions;
using AppCore.Logging;
using System.Globalization;
using FFImageLoading.Forms;
using EventsApp.Core.ViewModels;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Builder;
using AppCore.AuthRestModule;
using Xamarin.Essentials;
using System.Reactive.Disposables;
using Rg.Plugins.Popup.Services;
using System.Net.Http.Headers;
using EventsWS;
using Com.Android.DeskClock;
using AppAnnouncementsModule;
using AppAgendaEventsModule;

namespace EventsApp.Core
{
    public class NavigationPages : IAppModule
    {
		/// <summary>
		/// Sentinel returned when a page was handled without producing a page to push; callers test
		/// for it with "is UnhandledViewModel" and stop there.
		/// </summary>
		public static readonly UnhandledViewModel unhandledViewModel = new UnhandledViewModel();

		private readonly IRestAppModule restClient;

		public AppConfig.AppConfigModule Config { get; set; }

		public LeadGenerationModule LeadModule { get; set; }

		public IAppCoreContext Context { get; set; }

		public AppPagesModule.AppPagesModule AppPages { get; set; }

		public AppAgendaEventsModule.AppAgendaEventsModule AgendaModule { get; set; }


		public IPersistenceAppModule Pers { get; set; }
		
		public ILocalMachineAppModule LocalMachine { get; set; }

		public IAppCatalog catalog { get; set; } 

		public AppAnnouncementModule AnnModule { get; set; } 	

		private readonly ProfilesModule PM;

		/// <summary>
		/// Set only from a page payload's "showBurger" value; pages without that key leave the
		/// previous value in place.
		/// </summary>
		public bool ShowBurgerMenu { get; private set; }

		ILog logger = LogProvider.GetCurrentClassLogger();

		public NavigationPages(
			IRestAppModule restClient,
			ILocalMachineAppModule localMachine,
			AppPagesModule.AppPagesModule appPagesModel,
			AppAgendaEventsModule.AppAgendaEventsModule agendaModule,
			ProfilesModule pm,
			IAppCatalog catalog,
			AppAnnouncementModule annModule,
			AppConfig.AppConfigModule config,
			LeadGenerationModule leadModule)
		{
			this.restClient = restClient;
			AppPages = appPagesModel;
			AgendaModule = agendaModule;
			AnnModule = annModule;
			PM = pm;
			this.catalog = catalog;
			LocalMachine = localMachine;
			Config = config;
			LeadModule = leadModule;
		}

		/// <summary>
		/// Instance access to the single static sentinel, so every instance hands out the same
		/// object.
		/// </summary>
		public UnhandledViewModel UnhandledViewModel => unhandledViewModel;

		private static List<IPageViewModelResolver> s_resolvers = new List<IPageViewModelResolver>();

		/// <summary>
		/// Resolvers are static, so one registered here is consulted by every instance, in the
		/// order it was added.
		/// </summary>
		public static void AddResolver(IPageViewModelResolver resolver) => s_resolvers.Add(resolver);

		/// <summary>
		/// Lookup order: resolvers by id, then "//" internal pages, then fetch the AppPage, then
		/// resolvers by page, then the built-in PageType switch. The first non-null result wins, so
		/// a resolver can override any built-in page type.
		/// </summary>
		public async Task<IPageViewModel> GetPageViewModel(string pageId, Func<IDisposable> onFetchFunc = null, IPageNavigator navigator = null, string buttonTitle = "", JObject options = null)
		{
			foreach (var pvm in s_resolvers)
			{
				if (await pvm.GetPageViewModelById(Context, pageId, onFetchFunc, navigator, buttonTitle, options) is IPageViewModel vm)
					return vm;
			}

			// Internal ids are never fetched; an unknown one yields null, which callers treat as a
			// failed download.
			if (pageId.StartsWith("//"))
			{
				return await GetInternalPageViewModel(pageId, navigator, options);
			}

			// Every id other than "root" passes true as the second argument; the cache lifetime is
			// Globals.CacheOfflineTimeExpiration days.
			var page = await AppPages.FetchAppPage(pageId, pageId != "root", onFetchFunc, TimeSpan.FromDays(Globals.CacheOfflineTimeExpiration));

			foreach (var pvm in s_resolvers)
			{
				if (await pvm.GetPageViewModelByAppPage(Context, page, onFetchFunc, navigator, buttonTitle, options) is IPageViewModel vm)
					return vm;
			}

			return await GetPageViewModel(page, onFetchFunc, navigator, buttonTitle, options);
		}

		async Task<IPageViewModel> GetPageViewModel(AppPage page, Func<IDisposable> onFetchFunc, IPageNavigator navigator, string buttonTitle = "", JObject options = null)
		{
			// Stays null when the page is null or its type matches no case; that null goes back to
			// the caller.
			BaseViewModel vm = null;

			if (page != null)
			{

				// Logged before the uppercasing below, so analytics gets the title as fetched.
				AnalyticsLog(page, buttonTitle);

				// Uppercases the fetched object in place, so anything else holding this AppPage
				// sees the changed title.
				page.Title = page.Title?.ToUpper();

				var showBurger = page.Payload["showBurger"]?.ToObject<bool>();
				if (showBurger != null)
				{
					ShowBurgerMenu = (bool)showBurger;
				}

				// PageType is matched in lowercase; a null PageType matches no case and ends in
				// the null path below.
				switch (page.PageType?.ToLower())
				{
					case "main":
						vm = Build.ViewModel(() => new MainPageViewModel(Context, page));
						break;
					case "list":
						// Matched case-insensitively here, unlike the exact "burgermenu" test in
						// NavigateToAppPage.
						if (page.CorrelationId.Equals("burgermenu", StringComparison.InvariantCultureIgnoreCase))
						{
							vm = Build.ViewModel(() => new BurgerMenuViewModel(Context, page, page.CorrelationId));
						}
						else
						{
							vm = Build.ViewModel(() => new ListPageViewModel(Context, page, page.CorrelationId));
						}
						break;
					case "chat":
						// Disposing the fetch token at the end of the block hides the loading
						// indicator NavigatePage supplies; a null onFetchFunc gives a null
						// resource, which using allows.
						using (var disp = onFetchFunc?.Invoke())
						{
							var moduleId = page.Payload["moduleId"].ToString();
							var staff = page.Payload["staff"].ToObject<string[]>();
							var groupId = page.Payload["groupId"]?.ToObject<string[]>() ?? new string[] { };
							var type = page.Payload["chatType"]?.ToObject<ChatType>() ?? ChatType.StaffChat;

							var myCorId = Context.UserIdentity.UserIdentifier;

							// Staff members get the people list of conversations; anyone else goes
							// straight to their own staff thread, e.g. user "42" opens "42_staff".
							if (type == ChatType.StaffChat)
							{
								if (staff.Contains(myCorId))
								{
									vm = Build.ViewModel(() => new ChatPeoplePageViewModel(Context, page.Title, moduleId, groupId, true, type));
								}
								else
								{
									vm = Build.ViewModel(() => new ChatMessagesPageViewModel(Context, page.Title, moduleId, $"{myCorId}_staff"));
								}
							}
							else if (type == ChatType.GroupChat)
							{
								// Uses only the first group id; an empty groupId array gives the
								// conversation id "_chat".
								vm = Build.ViewModel(() => new ChatMessagesPageViewModel(Context, page.Title, moduleId, $"{groupId.FirstOrDefault()}_chat", false, null, type));
							}
							else if (type == ChatType.SingleChat)
							{
								// With a userInvolved map the conversation opens directly; without
								// one the user first picks a person.
								var userInvolved = page.Payload["userInvolved"]?.ToObject<Dictionary<string, string>>();
								if (userInvolved != null)
								{
									vm = Build.ViewModel(() => new ChatMessagesPageViewModel(Context, page.Title, moduleId, userInvolved, type));
								}
								else
								{
									vm = Build.ViewModel(() => new ChatPeoplePageViewModel(Context, page.Title, moduleId, groupId, false, type));
								}
							}
						}
						break;
					case "agenda":
						using (var disp = onFetchFunc?.Invoke())
						{
							var moduleId = page.Payload["moduleId"].ToString();
							// Bookings and events are awaited one after the other while the
							// loading indicator stays up.
							var booking = await AgendaModule.FetchBookingEvents(Context.UserIdentity.UserIdentifier);
							var events = await AgendaModule.FetchAgendaEvents(moduleId);
							vm = Build.ViewModel(() => new AgendaPageViewModel(Context, page, events, booking));
						}
						break;
					case "gallery":
						vm = Build.ViewModel(() => new GalleryPageViewModel(Context, page));
						break;
					case "announcement":
						using (var disp = onFetchFunc?.Invoke())
						{
							var moduleId = page.Payload["moduleId"].ToString();
							var announcements = await AnnModule.FetchAnnouncements(moduleId, false);
							var announcementsOrdered = announcements;
							vm = Build.ViewModel(() => new Core.ViewModels.AnnouncementsPageViewModel(Context, page, announcementsOrdered));
						}
						break;
					case "booking":
						vm = Build.ViewModel(() => new Core.BookingDateListPageViewModel(Context, page)); 
						break;
					case "html":
						vm = Build.ViewModel(() => new Core.ViewModels.HtmlWebPageViewModel(Context, page));
						break;
					case "webapp":
						vm = Build.ViewModel(() => new Core.ViewModels.WebAppPageViewModel(Context, page));
						break;
					case "people":
						vm = Build.ViewModel(() => new Core.PeoplePageViewModel(Context, page));
						break;
					case "userpresence":
						{
							// Never builds a view model. In priority order it opens the privacy
							// modal (showPrivacy, non-blank text and mustAccept all true), else
							// the survey route, else the peoplePage route. Each branch returns the
							// sentinel and needs a non-null navigator.
							var mustAccept = page.Payload["mustToAcceptPrivacy"]?.ToObject<bool>() ?? false;

							var showPrivacy = page.Payload["showPrivacyPolicy"]?.ToObject<bool>() ?? false;
							var privacyPolicyText = page.Payload["privacyPolicyText"]?.ToString() ?? string.Empty;

							if (showPrivacy && !string.IsNullOrWhiteSpace(privacyPolicyText) && mustAccept)
							{
								await navigator.PushModalAsync(Nostromo.Build.ViewModel(() => new UserPresencePrivacyViewModel(Context, page, navigator)));
								return unhandledViewModel;
							}
							var mustCompleteSurvey = page.Payload["mustCompleteSurvey"]?.ToObject<bool>() ?? false;
							var survey = page.Payload["survey"]?.ToString() ?? string.Empty;
							if (mustCompleteSurvey && !string.IsNullOrWhiteSpace(survey))
							{
								await NavigatePage(survey, navigator);
								return unhandledViewModel;
							}
							var people = page.Payload["peoplePage"]?.ToString();
							await NavigatePage(people, navigator);
							return unhandledViewModel;
						}
					case "venues":
						vm = Build.ViewModel(() => new VenuesListPageViewModel(Context, page));
						break;
					case "weblink":

						// A missing link becomes "", which skips the web branch and falls through
						// to the page-id resolution below.
						var link = page.Payload.Value<string>("link") ?? "";
						if (link.StartsWith("internal"))
						{
							if (link.Replace("internal:", "").StartsWith("http") || link.Replace("internal:", "").StartsWith("www"))
							{
								var openInModal = page.Payload.Value<bool?>("openInModal") ?? false;
								var appendIdentity = page.Payload.Value<bool?>("appendIdentity") ?? false;

								// Appends the stored user token as a query parameter, joined with
								// "&" when the link already has a "?" and with "?" otherwise.
								if (appendIdentity == true)
								{
									var questionSymbol = "?";
									if (link.Contains("?"))
									{
										questionSymbol = "&";
									}

									link = link + questionSymbol + "access_token=" + (Context.GetItem("usertoken") as string);
								}

								vm = Build.ViewModel(() => new Core.ViewModels.HtmlWebPageViewModel(Context, page, link.Replace("internal:", ""), openInModal));
								// Without a modal, break returns the web view model so the caller
								// pushes it; with a modal it is pushed here and the caller gets
								// the sentinel.
								if (!openInModal) break;

								await navigator.PushModalAsync(vm);

								return unhandledViewModel;

							}
						}

						// Any other link is treated as a page id and resolved recursively. A
						// result that is not a BaseViewModel, or any exception from fetching,
						// falls back to NavigatePage with the stripped link.
						try
						{
							var newvm = await GetPageViewModel(link.Replace("internal:", ""), onFetchFunc, navigator, buttonTitle, options);
							vm = newvm as BaseViewModel;
							if (vm == null) throw new Exception("not internal vm");

							// Returns before the PageId/Page assignment below, so the inner page's
							// values stay on the view model.
							return vm;
						}
						catch
						{

							await NavigatePage(link.Replace("internal:", ""), navigator);
							return unhandledViewModel;
						}
					case "applauncher":

						// The store fallback runs in the OpenApp callback, only when opened is
						// false: "ANDROID" devices use playstorelink and others use appstorelink.
						// The sentinel is returned right after the OpenApp call.
						var appUrl = page.Payload.Value<string>("appurlscheme") ?? "";

						Container.Default.Resolve<IUserCommand>().OpenApp(appUrl, (opened) =>
						{
							if (!opened)
							{
								var devicePlatform = Container.Default.Resolve<IDeviceHelper>().GetDeviceType();
								var storeLink = page.Payload.Value<string>("appstorelink") ?? "";
								if (devicePlatform == "ANDROID")
								{
									storeLink = page.Payload.Value<string>("playstorelink") ?? "";
								}

								Container.Default.Resolve<IUserCommand>().OpenUri(storeLink);
							}
						});


						return unhandledViewModel;
					case "worklog":
						vm = Build.ViewModel(() => new Core.WorkLogListPageViewModel(Context, page, page.CorrelationId));
						break;
					case "survey":
						// A survey result that is not a BaseViewModel ends in the sentinel, so
						// nothing is pushed and no error is shown.
						var resVM = await SurveyService.GetSurveyViewModel(Context, page, navigator, restClient, LocalMachine, catalog, options, this);
						vm = resVM as BaseViewModel;
						if (vm == null)
						{
							return unhandledViewModel;
						}
						break;
					case "lead":
						// Access is granted by a "U_" entry for the current user or by any list
						// entry that matches one of the user's business units, ignoring case. For
						// example, list ["Sales"] with units ["sales"] grants access. The units
						// are fetched even when the "U_" entry already matched.
						bool canNavigate = page.ListAccessGroup.Contains("U_" + Context.UserIdentity.UserIdentifier);
						var businessUnits = await LeadModule.GetMyBusinessUnits();
						foreach (var p in page.ListAccessGroup)
						{
							if (businessUnits.Contains(p, StringComparer.InvariantCultureIgnoreCase))
							{
								canNavigate = true;
								break;
							}
						}

						if (canNavigate)
						{
							// navToBusinessCards true opens the contact list directly; false or
							// absent opens the lead main menu.
							var contactList = page.Payload["navToBusinessCards"]?.Value<bool>() ?? false;
							if (contactList)
							{
								vm = Build.ViewModel(() => new LeadContactListPageViewModel(Context, page.Title, page.Payload));
							}
							else
							{
								vm = Build.ViewModel(() => new LeadMainMenuPageViewModel(Context, page));
							}
						}
						else
						{
							await UserDialogs.Instance.AlertAsync(catalog.GetValue("ErroreAccessoLead"));
							return unhandledViewModel;
						}

						break;
				}

				// Drops the cached page for the current channel so the next request fetches it
				// again, then returns null; callers show ErrorDownloadingPage.
				if (vm == null)
				{
					logger.Error("Cannot create VM for page: " + page.CorrelationId);

					AppPages.InvalidatePageCache(page.CorrelationId, AppPages.CurrentChannel);

					return vm;
				}
				vm.PageId = page.CorrelationId;
				vm.Page = page;
			}

			return vm;

		}

		/// <summary>
		/// Blank values are logged as "Empty", e.g. no button title and title "News" gives
		/// "ButtonName:Empty PageName:News".
		/// </summary>
		private void AnalyticsLog(AppPage page, string buttonTitle)
		{
			var eventName = "LogButton";
			var appPageName = page.CorrelationId;
			var data = string.Format("ButtonName:{0} PageName:{1}", (string.IsNullOrEmpty(buttonTitle) ? "Empty" : buttonTitle), (string.IsNullOrEmpty(page.Title) ? "Empty" : page.Title));

			Container.Default.Resolve<IAnalyticsService>().TrackEvent(eventName, appPageName, data);
		}

		/// <summary>
		/// Maps the prefix of a comma-separated CorrelationId to a type, e.g. "evt,123" gives
		/// "event". Ids without a comma or with another prefix keep the lowercased PageType.
		/// </summary>
		private string getPageType(AppPagesModule.AppPage page)
		{
			var pageType = page.PageType.ToLower();
			if (page.CorrelationId.Contains(','))
			{
				var idParts = page.CorrelationId.Split(',');

				switch (idParts[0].ToLower())
				{
					case "evt":
						pageType = "event";
						break;
					case "ven":
						pageType = "venues";
						break;
					case "scheda":
						pageType = "info";
						break;
					case "ann":
						pageType = "announcement";
						break;
				}
			}

			return pageType;
		}

		public enum CellColor
		{
			transparent,
			white,
			red,
			gray,
			darkGray,
			black
		}

		/// <summary>
		/// Builds pages that live in the app, not on the server; cases that open something directly
		/// return the sentinel.
		/// </summary>
		public async Task<IPageViewModel> GetInternalPageViewModel(string pageId, IPageNavigator navigator, JObject options)
		{
			var page = new AppPage();

			switch (pageId)
			{
				case "//chooseUser":
					var chooseUserText = Helper.GetJson("EventsApp.Core.InternalPages.page_chooseuser.json");

					// Apostrophes in catalog text become \' before JObject.Parse, so text like
					// L'utente can sit inside a single-quoted JSON string, which Json.NET accepts.
					chooseUserText = chooseUserText.Replace("%InnerUser%", QuoteSpecialChar(catalog.GetValue("InnerUser")));
					chooseUserText = chooseUserText.Replace("%ExternalUser%", QuoteSpecialChar(catalog.GetValue("ExternalUser")));

					page.PageType = "List";
					page.Title = catalog.GetValue("ChooseUser");
					page.CorrelationId = "//choseUser";
					page.Payload = JObject.Parse(chooseUserText);

					// The view model gets the requested pageId, while the page object carries its
					// own CorrelationId.
					return Build.ViewModel(() => new ListPageBackgroundViewModel(Context, page, pageId));
				case "//registration":
					return Build.ViewModel(() => new RegistrationViewModel(Context));
				case "//changepassword":
					return Build.ViewModel(() => new ChangePasswordViewModel(Context));
				case "//requestCredentials":
					return Build.ViewModel(() => new RequestCredentialsPageViewModel(Context));
				case "//qrcode":
					var qrTopText = options?["qrTopText"]?.ToString() ?? "";
					var qrBottomText = options?["qrBottomText"]?.ToString() ?? "";
					// Only the text "true", in any case, turns the flash on; a missing value or
					// any other text leaves it off.
					var flashOn = options?["flashOn"]?.ToString()?.Equals("true", StringComparison.InvariantCultureIgnoreCase) ?? false;

					await Context.ResolveModule<QrCodeModule>().OpenScanner(navigator, qrTopText, qrBottomText, flashOn);
					
					return unhandledViewModel;

				default:
					return null;
			}
		}

		private string QuoteSpecialChar(string str)
		{
			return str.Replace("'", "\\'");
		}

		/// <summary>
		/// Opens an AppPage the caller already holds. It fills in missing data under a loading
		/// indicator, except for "burgermenu", which gets a no-op disposable and no spinner. A
		/// failed fetch is only logged and building goes on with the partial page.
		/// </summary>
		public async Task NavigateToAppPage(AppPage page, IPageNavigator navigator)
		{
			var onFetchFunc = new Func<IDisposable>(() => { return UserDialogs.Instance.Loading(); });
			if (page.CorrelationId == "burgermenu")
			{
				onFetchFunc = new Func<IDisposable>(() => { return Disposable.Create(() => { }); });
			}

			try
			{
				using (onFetchFunc())
				{
					await AppPages.FetchAppPageMissingData(page);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Cannot fetch page data: " + ex);
			}

			// Passes the same fetch token on, so type-specific loading in GetPageViewModel shows
			// the same indicator behaviour.
			if (await GetPageViewModel(page, onFetchFunc, navigator) is IPageViewModel vm)
			{
				if (vm is UnhandledViewModel) return;

				await navigator.PushAsync(vm);
			}
			else
			{

				await UserDialogs.Instance.AlertAsync(catalog.GetValue("ErrorDownloadingPage"));

			}

		}

		/// <summary>
		/// May contain "external:" or "internal:" or "alert:"
		/// </summary>
		public async Task NavigatePage(string route, IPageNavigator navigator, string buttonId = null, string overrideChannel = null, string buttonTitle = "", JObject options = null)
		{
			// A leading "!" makes the result the new root instead of pushing it, e.g. "!home"
			// resolves "home" with toRoot set.
			bool toRoot = false;


			// Closes open popups first so the new page is not left underneath them.
			if (PopupNavigation.Instance.PopupStack.Any())
			{
				await PopupNavigation.Instance.PopAllAsync(true);
			}

			var onFetchFunc = new Func<IDisposable>(() => { return UserDialogs.Instance.Loading(); });

			if (!string.IsNullOrEmpty(route))
			{
				if (route.StartsWith("!"))
				{
					route = route.Substring(1);
					toRoot = true;
				}

				// The channel and the cache reset point change before anything is resolved, so
				// this route already uses the new channel.
				if (overrideChannel != null)
				{
					AppPages.CurrentChannel = overrideChannel;
					AppPagesModule.AppPagesModule.CacheExpirationResetPoint = DateTime.Now;
				}

				// Plain "http:" and "https:" routes reach the last else and are opened unchanged,
				// since the Replace there finds nothing to remove.
				if (route.StartsWith("http:") || route.StartsWith("https:") || route.StartsWith("external:") || route.StartsWith("internal:"))
				{
					if (route.StartsWith("external:map"))
					{
						try
						{
							// Expects "external:map;lat;lon"; a route with fewer parts throws on
							// indexing and the catch drops it silently.
							var arr = route.Split(';');

							var lat = arr[1];
							var lon = arr[2];

							Container.Default.Resolve<IUserCommand>().OpenMap(lat, lon);
						}
						catch (Exception ex)
						{
						}
					}
					else if (route.StartsWith("external:venuemap"))
					{
						try
						{
							var arr = route.Split(';');

							var mapId = arr[1];

							Container.Default.Resolve<IUserCommand>().OpenMapAddress(mapId);
						}
						catch (Exception ex)
						{
						}
					}
					else if (route.StartsWith("internal:"))
					{
						var innerRoute = route.Replace("internal:", "");

						// Passes no options, and the result is always pushed, never set as root,
						// even when the route began with "!". Null or the sentinel is not pushed
						// and shows no error.
						var innerVw = await GetPageViewModel(innerRoute, onFetchFunc, navigator, buttonTitle);
						if (innerVw != null && !(innerVw is UnhandledViewModel))
							await navigator.PushAsync(innerVw);

					}
					else
					{
						Container.Default.Resolve<IUserCommand>().OpenUri(route.Replace("external:", ""));
					}
				}
				else
				{
					IPageViewModel vm = null;
					var videoPrefix = "video:";
					var alerPrefix = "alert:";

					if (route.StartsWith(videoPrefix))
					{
						string url = route.Substring(videoPrefix.Length);
						vm = Build.ViewModel(() => new VideoPageViewModel(Context, url));
					}
					else if (route.StartsWith(alerPrefix))
					{
						// Reverses the EscapeDataString done in Alert; the result is the sentinel,
						// so nothing is pushed.
						var message = Uri.UnescapeDataString(route.Substring(alerPrefix.Length));

						try
						{
							await UserDialogs.Instance.AlertAsync(message);
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex);
						}
						vm = unhandledViewModel;
					}
					else
					{
						vm = await GetPageViewModel(route, onFetchFunc, navigator, buttonTitle, options);
					}
					if (vm != null)
					{
						// Recorded for any non-null result, the sentinel included, before the
						// sentinel check returns.
						if (buttonId != null)
						{
							PM.SetLastUserAccessToButton(buttonId);
						}

						if (vm is UnhandledViewModel) return;

						if (toRoot)
						{
							await navigator.SetNewRootAsync(vm);
						}
						else
						{
							await navigator.PushAsync(vm);
						}

					}
					else
					{
						await UserDialogs.Instance.AlertAsync(catalog.GetValue("ErrorDownloadingPage"));
					}
				}
			}
		}

		/// <summary>
		/// The override language wins: "it…" gives "it" and "en…" gives "en-US". Otherwise a
		/// channel starting with "it" gives "it", e.g. "it-IT", and everything else falls back to
		/// "en-US".
		/// </summary>
		public string GetCultureForChannel()
		{
			var overrideLang = (Context.GetItem("override-lang") ?? "") as string;
			if (overrideLang.StartsWith("it")) return "it";
			if (overrideLang.StartsWith("en")) return "en-US";

			var channel = (string)Context.GetItem("AppPages.Channel") ?? "";
			if (channel.StartsWith("it")) return "it";

			return "en-US";
		}

		public CultureInfo GetCultureInfoForChannel()
		{
			return new CultureInfo(GetCultureForChannel());
		}

		
		//Observable to trigger subscription
		static BehaviorSubject<string> ObsNavigation = new BehaviorSubject<string>(null);
		/// <summary>
		/// The route sent when SetNavigationWithRoute gets a null or blank route.
		/// </summary>
		public const string NOTIFICATION_NAVIGATION_DEFAULT = "notification";

		//Observable to trigger navigation
		public IObservable<string> GetObsNotificationNavigation()
		{
			// Nulls and empty strings are filtered out, so the initial value and resets never
			// reach subscribers. The BehaviorSubject replays the latest route to a new subscriber,
			// so a route set before subscribing is still delivered. Each call builds its own
			// shared sequence.
			return ObsNavigation.Where(r => !string.IsNullOrEmpty(r)).Publish().RefCount();
		}

		/// <summary>
		/// Static, so notification handlers can raise a navigation without holding an instance.
		/// </summary>
		public static void SetNavigationWithRoute(string route = null)
		{
			if (!string.IsNullOrWhiteSpace(route))
			{
				ObsNavigation.OnNext(route);
			}
			else
			{
				ObsNavigation.OnNext(NOTIFICATION_NAVIGATION_DEFAULT);
			}
		}

		//Reset to null so to trigger again if the route is the same as before
		public void ResetNavigation()
		{
			// The null is filtered out by GetObsNotificationNavigation, so subscribers receive
			// nothing from the reset itself.
			ObsNavigation.OnNext(null);
		}

		public Task Alert(string message, IPageNavigator navigator)
		{
			// The argument is treated as a catalog key. The translated text is escaped into an
			// "alert:" route, e.g. "A b" gives "alert:A%20b", and NavigatePage unescapes it and
			// shows the dialog.
			message = catalog.GetValue(message);

			var url = "alert:" + Uri.EscapeDataString(message);

			return NavigatePage(url, navigator);
		}
	}
}
