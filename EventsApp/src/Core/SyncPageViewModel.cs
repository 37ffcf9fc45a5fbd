/*
 * Drives startup while the sync page is showing. On the first Appearing it picks the UI language,
 * then on every Appearing it requests privacy, fetches configuration (retrying until it succeeds)
 * and checks login. Without a login it waits for Signal and then sets the login page as the new
 * root. With a login it fetches web apps (awaited when ShouldFetch, otherwise in the background)
 * and waits for Signal before checking privacy. WaitingForSignal is true while such a wait is
 * pending, and exceptions during boot are logged, not rethrown.
 */
using AppCore;
using AppCore.Interfaces;
using AppCore.Logging;
using EventsApp.API.WebApps;
using EventsApp.Core.Handler;
using EventsApp.Core.Modules;
using EventsApp.Core.Models;
using EventsApp.Entities;
using MvvmHelpers;
using Nostromo;
using Nostromo.Helpers;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using System;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace EventsApp.Core
{
    public class SyncPageViewModel : BaseViewModel
    {
        public ILocalMachineAppModule LocalM { get; set; }
        public DownloadLanguagesModule LanguagesM { get; set; }
        public NotificationNavigationHandler notificationHandler { get; set; }

        public PrivacyModule PrivacyM { get; set; }

        private bool waitingForSignal;

        public bool WaitingForSignal
        {
            get { return waitingForSignal; }
            set { this.RaiseAndSetIfChanged(ref waitingForSignal, value); }
        }

        /// <summary>
        /// Has no body; executing it ends the single-item FirstAsync waits set up in BootUpAsync.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Signal { get; } =
            ReactiveCommand.Create(() => { });

        /// <summary>
        /// Limits the language choice to the first appearance; BootUpAsync still runs every time.
        /// </summary>
        bool first = true;

        private string _syncText;
        public string SyncText
        {
            get => _syncText;
            set => this.RaiseAndSetIfChanged(ref _syncText, value);
        }

        private readonly WebAppsModule wa;

        public SyncPageViewModel(IAppCoreContext context) : base(context)
        {
            SyncText = Catalog.GetValue("Syncing");
            wa = context.ResolveModule<WebAppsModule>();

        }

        public override async Task Appearing()
        {
            await base.Appearing();
            if (first)
            {
                first = false;
                await SetUserLanguage();
            }
            await BootUpAsync();
        }

        public async Task BootUpAsync()
        {
            try
            {
                await Sync();
                await FetchConfig();

                // A null identity means no login; that branch returns before the web apps and
                // privacy steps.
                IUserIdentity id = await AppAuth.CheckLogin(true);
                if (id == null)
                {
                    // FirstAsync completes after one execution, so Finally clears
                    // WaitingForSignal; the async handler is not awaited by the observable.
                    Signal.FirstAsync()
                        .Finally(() => WaitingForSignal = false)
                        .Subscribe(async (_) =>
                        {
                            await Navigator.SetNewRootAsync(Build.ViewModel(() => new LoginPageViewModel(Context)));
                        });
                    WaitingForSignal = true;
                    return;
                }

                if (wa.ShouldFetch)
                {
                    await wa.CheckFetch();
                }
                else
                {
                    // Not awaited, so boot goes on at once, and exceptions from UpdateWebAppsAsync
                    // do not reach the catch below.
                    Task.Run(async () =>
                    {
                        await wa.UpdateWebAppsAsync();
                    });
                }

                Signal.FirstAsync()
                        .Finally(() => WaitingForSignal = false)
                        .Subscribe(async (_) =>
                        {

                            await PrivacyM.CheckPrivacy();
                        });
                WaitingForSignal = true;
            }
            catch (Exception ex)
            {
                logger.Error(() => $"{nameof(BootUpAsync)}: {ex}");
            }
        }

        private async Task Sync()
        {
            await PrivacyM.RequestPrivacy();
        }

        private async Task FetchConfig()
        {
            bool resConf = false;
            // Retries with no limit: each failure shows an alert and waits two seconds before the
            // next fetch.
            while (!resConf)
            {
                resConf = await Config.FetchAppConfigIfNeeded();
                if (!resConf)
                {
                    await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorDownloadingConfig"));
                    await Task.Delay(2000);
                }

            }
        }

        /// <summary>
        /// Chooses the saved choice first, then the device language if offered, else the first
        /// listed one. With device "de" and list "it","en", "it" is used.
        /// </summary>
        private async Task SetUserLanguage()
        {
            try
            {
                await LanguagesM.DownloadLanguageIfNeeded();
                //Get configuration from device, the user choice take over.
                var savedLang = Pers.GetObject<string>(Globals.UserLanguageKey);
                if (!string.IsNullOrEmpty(savedLang))
                    Globals.AppLanguage = savedLang;
                else
                {
                    string deviceLang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                    // Codes are lower-cased to match TwoLetterISOLanguageName, which is
                    // lower-case.
                    var languages = (await LanguagesM.GetLanguagesList()).Select(l => l.Code.ToLower()).ToList();
                    if (languages.Contains(deviceLang))
                        Globals.AppLanguage = deviceLang;
                    else
                        Globals.AppLanguage = languages.First();
                }

                await Catalog.SetLanguage(Globals.AppLanguage);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                // On any failure, the catalog is reset with null and whatever language it then
                // reports becomes the app language.
                await Catalog.SetLanguage(null);
                Globals.AppLanguage = Catalog.GetLanguage();
            }
            finally
            {
                // Runs on success and failure, so the channel always gets a value, taken from the
                // catalog when AppLanguage is null.
                Pages.AppPages.CurrentChannel = Globals.AppLanguage ?? Catalog.GetLanguage();
            }
        }

    }
}
