/*
 * Acts as the Xamarin.Forms application object and as the root page navigator. The constructor
 * sets up libraries and rewrites the theme resources loaded by InitializeComponent. It then
 * registers feature modules with the bootstrapper, builds the Nostromo view container and shows a
 * sync page as the first root. Pages are shown by wrapping a view model's view in a
 * MainNavigationPage, whose current-page changes set the status bar color, while modal pages get
 * their own ModalNavigator. Lifecycle callbacks forward to the SignalR hub module and publish
 * foreground state, and colors and fonts are read from application resources by fixed keys.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using AppCore;
using AppCore.AnnouncementsModule;
using AppCore.AuthModule;
using AppCore.BookingsModule;
using AppCore.Common;
using AppCore.Config.Interfaces;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using AppCore.LeadModule;
using AppCore.Models;
using AppCore.PaymentsModule;
using AppCore.PublicProfiles;
using AppCore.RestAuthModule;
using AppCore.TokenAuth;
using EventsApp.API;
using EventsApp.API.WebApps;
using EventsApp.Converters;
using EventsApp.Core;
using EventsApp.Core.Handler;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Modules;
using EventsApp.Core.Services;
using EventsApp.Localization;
using EventsApp.LoginProviders;
using EventsApp.PageModels;
using EventsApp.Pages.Profile;
using EventsApp.PageViewModels;
using FFImageLoading;
using FFImageLoading.Forms;
using FFImageLoading.Config;
using FFImageLoading.Svg.Forms;
using Nostromo;
using Nostromo.Interfaces;
using Container = Nostromo.Container;
using Syncfusion.Licensing;
using Xamarin.Essentials;
using Xamarin.Forms;
using AndroidSpecific = Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using AppCore.ConfigPage;
using AppCore.ConnectionsModule;
using AppCore.Exhibitors;
using AppCore.LanguagesModule;
using AppCore.OfflineModule;
using AppCore.QRCode;
using ModernHttpClient;
using Nostromo.Navigation;
using Xamarin.Forms.Maps;
using EventsApp.PageViewModels.Chats;
using ReactiveUI;
using PeldeTia;
using AppPagesModule;
using ChatModule = AppPagesModule.ChatModule;
using NotificationModule = AppPagesModule.NotificationModule;
using static AppCore.CacheModuleInitializer;
using AppCore.QRcodeModule;
using EventsApp.Core.Connectivity;
using Hubs;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using ChatPage = EventsApp.ChatMessagesPage;
using static AppCore.AppPagesModuleInitializer;
using static AppCore.AppConfigModuleInitializer;
using static AppCore.TokenAuthModuleInitializer;
using static AppCore.DeferredAppContentModuleInitializer;
using static AppCore.AppAgendaEventModuleInitializer;
using static AppCore.AppAnnouncementModuleInitializer;
using static EventsApp.Core.NavigationPagesModuleInitializer;
using static AppCore.AppBookingModuleInitializer;
using static AppCore.AppLeadModuleInitializer;


namespace EventsApp
{
    public partial class App : Xamarin.Forms.Application, IPageNavigator, IApplicationStatusModule, IAppModule, IColorModule, IFontModule
    {
        /// <summary>
        /// Root navigation stack shown as MainPage. ReplaceMainPage swaps it for a new one, and
        /// NavigateToAsync and BackAsync push and pop on it.
        /// </summary>
        private MainNavigationPage mainPage;
        /// <summary>
        /// Resolved in the constructor after module registration; the lifecycle callbacks call it,
        /// so it must be set before OnStart runs.
        /// </summary>
        private SignalrHubModule signalRHubM;
        /// <summary>
        /// Starts false; being a BehaviorSubject, each new subscriber to Foreground first receives
        /// the latest state.
        /// </summary>
        private readonly BehaviorSubject<bool> foreground = new BehaviorSubject<bool>(false);
        private NotificationNavigationHandler navigationHandler;

        /// <summary>
        /// Keeps the latest value in StatusBarColorCurrent for code that reads it directly, and
        /// pushes it to StatusBarColor for subscribers.
        /// </summary>
        public static void SetStatusBarColor(Color color)
        {
            StatusBarColorCurrent = color;
            StatusBarColor.OnNext(color);
        }

        /// <summary>
        /// Taken from the bootstrapper once every module has been registered in the constructor.
        /// </summary>
        public static IAppCoreContext MainContext { get; private set; }

        /// <summary>
        /// Written only by OnStart, OnSleep and OnResume.
        /// </summary>
        public static bool ApplicationStateForground
        {
            get
            {
                return s_applicationStateForground;
            }

            private set
            {
                s_applicationStateForground = value;
            }
        }

        public App(IAppCoreBootstrapper bootstrapper, params Assembly[] dependencyAssemblies) : base()
        {
            SyncfusionLicenseProvider.RegisterLicense(Globals.SyncfusionKey);

            // PeldeTia is given the display density and whether the platform is iOS before any
            // page is built.
            PeldeTia
                .PeldeTia
                .Initialize
                (
                    DeviceDisplay.MainDisplayInfo.Density,
                    DeviceInfo.Platform == DevicePlatform.iOS
                );

            // Resize makes the Android window shrink when the soft keyboard opens, so inputs near
            // the bottom stay visible.
            AndroidSpecific.Application.UseWindowSoftInputModeAdjust(Current.On<Xamarin.Forms.PlatformConfiguration.Android>(), AndroidSpecific.WindowSoftInputModeAdjust.Resize);

            // Loads the XAML resources. The three calls after it read and rewrite
            // Current.Resources, so they must follow it.
            InitializeComponent();

            // Runs before any page is created, so pages see the rewritten dc_ values.
            InitDynamicColor();

            CalculateAdditionalColors();

			CalculateMeasure();

            // Analytics tracking is set up only when a monitoring id is configured.
            if (!string.IsNullOrEmpty(Globals.GoogleAnalyticsMonitoringID))
            {
                var ga = Plugin.GoogleAnalytics.GoogleAnalytics.Current;
                ga.Config.TrackingId = Globals.GoogleAnalyticsMonitoringID;
                ga.Config.AppName = Globals.GoogleAnalyticsMonitoringName;
                ga.Config.AppVersion = Globals.AppVersion;
                ga.InitTracker();
            }

            // Each Enable and Register call adds a module to the bootstrapper. The App instance
            // itself is registered as the status, color and font module, so modules asking for
            // those interfaces get this object.
            bootstrapper
                .EnableDeferredAppContentModule("contents")
                .EnableTokenAuth()
                .EnableAppAgendaEvents()
                .EnableAppAnnouncements()
                .EnableNavigationPages()
                .EnableCacheModule()
                .EnableAppConfig()
                .EnableAppPages()
                .EnableAppBooking()
                .EnableAppLead()
                .Register<LoaderService>()
                .Register<AppAuthModule>()
                .Register<RegistrationModule>()
                .Register<ProfilesModule>()
                .Register<PeopleModule>()
                .Register<SignalrHubModule>()
                .Register<ChatModule>()
                .Register<NotificationModule>()
                .Register<AppChatModule>()
                .Register<AppNotificationModule>()
                .Register<AvatarManagerModule>()
                .Register<LeadGenerationModule>()
                .Register<ConnectionModule>()
                .Register<OfflineModule>()
                .Register<DownloadLanguagesModule>()
                .Register<IAppCatalog, TranslateExtension>()
                .Register<IApplicationStatusModule>((this as IApplicationStatusModule)!)
                .Register<IColorModule>((this as IColorModule)!)
                .Register<IFontModule>((this as IFontModule)!)
                .Register<InternalServerModule>()
                .Register<NotificationNavigationHandler>()
                .Register<WebAppsModule>()
                .Register<PrivacyModule>()
                .Register<CameraModule>()
                .Register<QrCodeModule>()
                .Register<WorkLogModule>()
                .Register<SurveyHeadModule>()
                .Register<LoginProviderManager>()
                .Register<QRCodeScanResultDelegateService>()
                .Register<HttpClientModule>();


            // Read only after registration, so every module above can be resolved from it.
            MainContext = bootstrapper.MainContext;

            signalRHubM = MainContext.ResolveModule<SignalrHubModule>();

            // The container uses Autofac and takes this assembly's dependencies and views. More
            // assemblies are added in the loop below before Init.
            var container = NostromoApp.Setup()
                .UseAutofacContainer()
                .UseGenericPlatformViewActivator()
                .RegisterDependenciesInAssemblyOf<App>()
                .RegisterViewsInAssemblyOf<App>();

            var intSRC = bootstrapper.MainContext.ResolveModule<InternalServerModule>();

            // A view factory is created only when none exists yet. The cast passed to the
            // extensions below expects an AppDynViewFactory.
            if (ViewFactory.Instance == null)
                new AppDynViewFactory().Initialize();

            foreach (var assembly in dependencyAssemblies)
            {
                container = container
                    .RegisterAssemblyDependencies(assembly)
                    .RegisterAssemblyViews(assembly);
            }

            // Init comes after every dependency assembly has been added to the container.
            container.Init();
            BootstrapAdditional.Register(bootstrapper);

            // Each extension callback receives the bootstrapper, the default container and the
            // view factory, in enumeration order.
            Bootstrap.Extensions.ToList().ForEach(x => x(bootstrapper, Container.Default, (ViewFactory.Instance as AppDynViewFactory)!));

            var notificationService = Container.Default.Resolve<INotificationService>();

            navigationHandler = MainContext.ResolveModule<NotificationNavigationHandler>();

            var privacy = MainContext.ResolveModule<PrivacyModule>();
            // The privacy module navigates through this App.
            privacy.Navigator = this;

            // The first root is a sync page. Its view model and the notification handler both
            // navigate through this App.
            SyncPageViewModel vm = Build.ViewModel(() => new SyncPageViewModel(bootstrapper.MainContext));
            Page page = Build.View<Page>(vm);
            page.BindingContext = vm;

            vm.Navigator = this;
            navigationHandler.Navigator = this;

            ReplaceMainPage(page);
        }

        /// <summary>
        /// SecondaryColorBrighter is SecondaryColor with its alpha scaled by 0.7, so an opaque
        /// color with alpha 1.0 becomes alpha 0.7.
        /// </summary>
        private void CalculateAdditionalColors()
        {
            Current.Resources["SecondaryColorBrighter"]
            = ((Color)Current.Resources["SecondaryColor"]).MultiplyAlpha(0.7);
        }

		/// <summary>
		/// Each resource whose key starts with rm_, in any letter case, is rescaled. The keys are
		/// copied to a list first because the loop writes back into the same dictionary.
		/// </summary>
		private void CalculateMeasure()
		{
			var keys = Current.Resources.Keys.Where(k => k.ToLower().StartsWith("rm_", StringComparison.InvariantCultureIgnoreCase)).ToList();
            foreach(var key in keys)
            {
				replaceMeasures(key);
            }
		}

        /// <summary>
        /// The token after the first underscore names the value type. Only double is handled; other
        /// types are left unchanged. A double is scaled to the display height against a base of
        /// 667. For example, key rm_double_pad with value 20 and Measures.DisplayHeight_Dpi 1334
        /// becomes 20 × 1334 / 667 = 40.
        /// </summary>
        private void replaceMeasures(string resKey)
        {
			var sx = resKey.Split('_')[1];

			switch (sx)
			{
				case "double":
					double dbl = (double)Current.Resources[resKey];
                    double newValue = (dbl * Measures.DisplayHeight_Dpi) / 667;
                    Current.Resources[resKey] = newValue;
					break;
			}

		}

        /// <summary>
        /// Resources with a dc_ prefix hold a ColorTheme name as a string and are replaced by that
        /// theme color's hex string. Copying the keys to a list lets the loop write to the
        /// dictionary.
        /// </summary>
        private void InitDynamicColor()
        {
            var keys = Current.Resources.Keys.Where(k => k.StartsWith("dc_", StringComparison.InvariantCultureIgnoreCase)).ToList();
            foreach (var key in keys)
            {
                replaceDynamicColor(key);
            }
        }

        /// <summary>
        /// The name is parsed ignoring case, so a value of primarycolor resolves to
        /// ColorTheme.PrimaryColor.
        /// </summary>
        private void replaceDynamicColor(string resKey)
        {
            ColorTheme theme;

            string colorThemeString = (string)Current.Resources[resKey];

            // Parsing must run after InitializeComponent, because GetHexColorString reads the
            // theme Color resources.
            Enum.TryParse(colorThemeString, true, out theme);
            Current.Resources[resKey] = GetHexColorString(theme);

        }

        /// <summary>
        /// Only CurrentPage changes, which pushes and pops cause, recolor the status bar.
        /// </summary>
        private void MainPage_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainNavigationPage.CurrentPage))
            {
                UpdateStatusBar(sender as MainNavigationPage);
            }
        }

        /// <summary>
        /// Uses the background color unless the exact runtime type of the current page has an entry
        /// in StatusBarColorPerPageType. Base classes of the page are not matched.
        /// </summary>
        private void UpdateStatusBar(MainNavigationPage? navPage)
        {
            var color = GetColor(ColorTheme.BackgroundColor);

            var pageType = navPage?.CurrentPage?.GetType();

            if (pageType is not null && StatusBarColorPerPageType.ContainsKey(pageType))
            {
                color = StatusBarColorPerPageType[pageType];
            }

            SetStatusBarColor(color);
        }

        /// <summary>
        /// Unhooks the old stack so it no longer drives the status bar, then wraps page in a new
        /// stack; the old back history is not carried over.
        /// </summary>
        public void ReplaceMainPage(Page page)
        {
            if (mainPage != null)
            {
                mainPage.PropertyChanged -= MainPage_PropertyChanged;
                mainPage = null;
            }

            mainPage = new MainNavigationPage(page)
            {
                BarBackgroundColor = this.GetColor(ColorTheme.BackgroundColor),
                BarTextColor = this.GetColor(ColorTheme.PrimaryColor),
                BackgroundColor = this.GetColor(ColorTheme.BackgroundColor)
            };

            // The icon color is set on both the new stack and its root page.
            NavigationPage.SetIconColor(mainPage, this.GetColor(ColorTheme.SecondaryColor));
            NavigationPage.SetIconColor(page, this.GetColor(ColorTheme.SecondaryColor));

            // Called directly, because PropertyChanged reports only later page changes.
            UpdateStatusBar(mainPage);

            // The handler is attached before the stack becomes MainPage.
            mainPage.PropertyChanged += MainPage_PropertyChanged;
            base.MainPage = mainPage;
        }

        protected override void OnStart()
        {
            var appId = $"android={Globals.HockeyAppAndroidAppId};";
            var iosAppId = $"ios={Globals.HockeyAppiOSAppId}";
            // The start string joins the Android and iOS ids in the form android=…;ios=… and
            // enables analytics and crash reporting.
            AppCenter.Start($"{appId}{iosAppId}", typeof(Analytics), typeof(Crashes));

            // The hub module learns the app started; OnSleep pauses it and OnResume resumes it.
            signalRHubM.OnStart();

            // The static flag and the Foreground observable are updated together. OnStart, OnSleep
            // and OnResume keep them and PeldeTia in step.
            ApplicationStateForground = true;
            foreground.OnNext(true);

            PeldeTia.PeldeTia.SetAppForegroundStatus(true);
        }

        protected override void OnSleep()
        {
            signalRHubM.OnPause();

            ApplicationStateForground = false;
            foreground.OnNext(false);

            PeldeTia.PeldeTia.SetAppForegroundStatus(false);
        }

        /// <summary>
        /// Emits true on start and resume and false on sleep.
        /// </summary>
        public IObservable<bool> Foreground => foreground;

        /// <summary>
        /// The getter returns the shared MainContext; values assigned through the setter are
        /// discarded.
        /// </summary>
        public IAppCoreContext Context
        {
            get
            {
                return MainContext;
            }
            set
            {
            }
        }

        protected override void OnResume()
        {
            signalRHubM.OnResume();

            ApplicationStateForground = true;
            foreground.OnNext(true);

            PeldeTia.PeldeTia.SetAppForegroundStatus(true);
        }

        /// <summary>
        /// Open popups are closed before the new page is shown. The view is built from the view
        /// model and bound to it. Exceptions from building the page or presenting it modally are
        /// shown to the user in an alert with the exception text.
        /// </summary>
        public async Task NavigateToAsync(IPageViewModel viewmodel, NavigatorSettings settings)
        {
            try
            {
                if (PopupNavigation.Instance.PopupStack.Any())
                {
                    await PopupNavigation.Instance.PopAllAsync(true);
                }
                // Set before the view is built; for modal pages it is replaced below.
                viewmodel.Navigator = this;

                Page page = Nostromo.Build.View<Page>(viewmodel);
                page.BindingContext = viewmodel;

                NavigationPage.SetIconColor(page, this.GetColor(ColorTheme.SecondaryColor));

                if (settings.IsModal)
                {
                    var modalCont = new ModalNavigator(page, this.GetColor(ColorTheme.SecondaryColor))
                    {
                        BarBackgroundColor = this.GetColor(ColorTheme.BackgroundColor),
                        BarTextColor = this.GetColor(ColorTheme.PrimaryColor),
                        BackgroundColor = this.GetColor(ColorTheme.AlternativeBackgroundColor)
                    };
                    NavigationPage.SetIconColor(modalCont, this.GetColor(ColorTheme.SecondaryColor));
                    // The modal wrapper becomes the view model's navigator, so further navigation
                    // from that page happens inside the modal.
                    viewmodel.Navigator = modalCont;
                    await mainPage.Navigation.PushModalAsync(modalCont, true);
                }
                else
                {
                    try
                    {
                        await mainPage.PushAsync(page, settings.UsePlatformAnimation);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                await mainPage.DisplayAlert("Error creating page", ex.ToString(), "Cancel");
            }
        }

        /// <summary>
        /// Popups are closed first. With modal settings, the top modal is popped. Otherwise,
        /// PopToRoot with a NewRoot view model makes that view model's page the root of a fresh
        /// stack through ReplaceMainPage. PopToRoot without a NewRoot returns to the existing root,
        /// and any other case pops a single page.
        /// </summary>
        public async Task BackAsync(NavigatorSettings settings)
        {
            if (PopupNavigation.Instance.PopupStack.Any())
            {
                await PopupNavigation.Instance.PopAllAsync(true);
            }
            // navSettings is null when the caller passes a plain NavigatorSettings; the
            // null-conditional check below then falls through to a single pop.
            var navSettings = settings as NavigationSettings;
            if (settings.IsModal)
            {
                await mainPage.Navigation.PopModalAsync(true);
            }
            else
            {
                if (navSettings?.PopToRoot == true)
                {
                    if (navSettings.NewRoot != null)
                    {
                        Page page = Nostromo.Build.View<Page>(navSettings.NewRoot);
                        page.BindingContext = navSettings.NewRoot;

                        navSettings.NewRoot.Navigator = this;

                        ReplaceMainPage(page);
                    }
                    else
                    {
                        await mainPage.PopToRootAsync(settings.UsePlatformAnimation);
                    }
                }
                else
                {
                    await mainPage.PopAsync(settings.UsePlatformAnimation);
                }
            }
        }

        /// <summary>
        /// Maps each theme to the resource key of the same name, and themes without a case give
        /// Transparent. A missing key, or a resource that is not a Color, throws when read.
        /// </summary>
        public Color GetColor(ColorTheme colorTheme)
        {
            switch (colorTheme)
            {
                case ColorTheme.PrimaryColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["PrimaryColor"];
                case ColorTheme.SecondaryColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["SecondaryColor"];
                case ColorTheme.AlternativeColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["AlternativeColor"];
                case ColorTheme.BackgroundColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["BackgroundColor"];
                case ColorTheme.AlternativeBackgroundColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["AlternativeBackgroundColor"];
                case ColorTheme.TextColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["TextColor"];
                case ColorTheme.AlternativeTextColor:
                    return (Color)Xamarin.Forms.Application.Current.Resources["AlternativeTextColor"];
                default:
                    return Color.Transparent;
            }
        }

        /// <summary>
        /// Each channel is scaled from 0–1 to 0–255, truncated and written as #AARRGGBB. For R 1, G
        /// 0.5, B 0 and A 1 this gives 255, 127, 0 and 255, which produces #FFFF7F00.
        /// </summary>
        public string GetHexColorString(ColorTheme colorTheme)
        {
            Color color = this.GetColor(colorTheme);

            int red = (int)(color.R * 255);
            int green = (int)(color.G * 255);
            int blue = (int)(color.B * 255);
            int alpha = (int)(color.A * 255);
            string hex = string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", alpha, red, green, blue);

            return hex;
        }

        /// <summary>
        /// An OnPlatform&lt;string&gt; resource yields its entry for the running platform. UWP
        /// reads the WinPhone entry, and unknown platforms fall back to the Android entry. Any
        /// other resource is returned through its ToString.
        /// </summary>
        public string GetFont(FontStyle fontTheme)
        {
            var fontResource = getFontResource(fontTheme);
            if (fontResource is OnPlatform<string> platformSpecific)
            {
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        return platformSpecific.iOS;
                    case Device.Android:
                        return platformSpecific.Android;
                    case Device.UWP:
                        return platformSpecific.WinPhone;
                    default:
                        return platformSpecific.Android;
                }
            }

            return fontResource.ToString()!;
        }

        /// <summary>
        /// Each style reads the resource of the matching name, and styles not listed fall back to
        /// Primary-Regular.
        /// </summary>
        public object getFontResource(FontStyle fontTheme)
        {
            switch (fontTheme)
            {
                case FontStyle.PrimaryRegular:
                    return Xamarin.Forms.Application.Current.Resources["Primary-Regular"];
                case FontStyle.PrimaryLight:
                    return Xamarin.Forms.Application.Current.Resources["Primary-Light"];
                case FontStyle.PrimaryBold:
                    return Xamarin.Forms.Application.Current.Resources["Primary-Bold"];
                case FontStyle.SecondaryRegular:
                    return Xamarin.Forms.Application.Current.Resources["Secondary-Regular"];
                case FontStyle.SecondaryLight:
                    return Xamarin.Forms.Application.Current.Resources["Secondary-Light"];
                case FontStyle.SecondaryBold:
                    return Xamarin.Forms.Application.Current.Resources["Secondary-Bold"];
                case FontStyle.AlternativeRegular:
                    return Xamarin.Forms.Application.Current.Resources["Alternative-Regular"];
                case FontStyle.AlternativeLight:
                    return Xamarin.Forms.Application.Current.Resources["Alternative-Light"];
                case FontStyle.AlternativeBold:
                    return Xamarin.Forms.Application.Current.Resources["Alternative-Bold"];
                default: return Xamarin.Forms.Application.Current.Resources["Primary-Regular"];

            }
        }
    }
}
