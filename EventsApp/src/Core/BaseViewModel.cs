/*
 * Base class for page view models: it loads the app's modules into its properties, keeps the page
 * model and title up to date, and holds shared dialogs, menu navigation and language switching.
 * Page refresh runs as a pipeline: while attached, server page-update notifications for the
 * current PageId flow into updateNotification, are sampled once per second and trigger pageUpdate.
 * That fetches the page, pushes it through pageUpdateSubject onto the UI scheduler, and from there
 * into Page and Title. Attached must run before updates flow, and Detached tears the pipeline
 * down. IsBusy mirrors the loader's IsLoading, delayed when it turns off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EventsApp.Core;
using AppConfig;
using AppCore;
using AppCore.Interfaces;
using AppCore.JsonNetSerializerAppModule;
using AppCore.Logging;
using AppCore.WebApiModule;
using AppDecoratorModule;
using AppPagesModule;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using Nostromo.ViewModels;
using Container = Nostromo.Container;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xam.Reactive.Concurrency;
using Acr.UserDialogs;
using EventsApp.Core.Models;
using EventsApp.Core.ViewModels;

namespace EventsApp.Core
{
    public abstract class BaseViewModel : ReactiveObject, IPageViewModel, INotifyPropertyChanged
    {
        readonly ObservableAsPropertyHelper<bool> _isBusy;

        public bool IsBusy => _isBusy.Value;

        string pageId;

        public LoaderService Loader { get; set; }
        public string PageId { get => pageId; set => this.RaiseAndSetIfChanged(ref pageId, value); }

        public IAppCoreContext Context { get; set; }
        public IAppCatalog Catalog { get; set; }
        public NavigationPages Pages { get; set; }
        public AppConfigModule Config { get; set; }
        public AppAuthModule AppAuth { get; set; }
        public ConnectionModule ConnectionM { get; set; }
        public IPersistenceAppModule Pers { get; set; }
        public OfflineModule OfflineM { get; set; }
        public DownloadLanguagesModule DLM { get; set; }
        public IDeviceHelper DH { get; set; }

        private bool _showBurgerMenu;
        public bool ShowBurgerMenu { get { return _showBurgerMenu; } set { this.RaiseAndSetIfChanged(ref _showBurgerMenu, value); } }

        private ILog _lazyLog;
        /// <summary>
        /// Created on first use, named after the concrete subclass type rather than BaseViewModel.
        /// </summary>
        protected ILog logger => _lazyLog ?? (_lazyLog = LogProvider.GetLogger(this.GetType()));

        /// <summary>
        /// By default every instance shares one static command that only writes the strings to the
        /// console and returns false, so DisplayAlert yields false unless this property is
        /// replaced.
        /// </summary>
        public ReactiveCommand<string[], bool> DisplayAlertCommand { get; set; } = s_displayAlertCommand;

        static ReactiveCommand<string[], bool> s_displayAlertCommand = ReactiveCommand.Create<string[], bool>(
            pars =>
            {
                System.Console.WriteLine("Alert {0}", string.Join(", ", pars));
                return false;
            });

        private ISubject<Unit> updateNotification = new Subject<Unit>();
        protected readonly ISubject<AppPage> pageUpdateSubject = new Subject<AppPage>();

        protected readonly IObservable<AppPage> pageUpdated;


        protected CompositeDisposable subscriptions { get; private set; } = null;
        /// <summary>
        /// Shared by pageUpdate and reloadPage to stop overlapping fetches; both reset it when
        /// their work ends.
        /// </summary>
        bool fetching = false;
        public BaseViewModel(IAppCoreContext context)
        {
            Context = context;
            // Pages and Loader are read just below and are not assigned anywhere else in this
            // class, so they must be available once Populate returns.
            Context.Populate(this);

            ShowBurgerMenu = Pages.ShowBurgerMenu;

            pageUpdated = pageUpdateSubject.ObserveOn(XamarinDispatcherScheduler.Current);

            // Nulls are dropped and repeats are skipped, so Page changes, and Title is recomputed,
            // only when a different page arrives.
            pageUpdated.Where(x => x != null)
            .DistinctUntilChanged()
            .BindTo(this, x => x.Page);

            // Title becomes an empty string unless the page exists and has ShowTitle set to true.
            this.WhenAnyValue(x => x.Page)
            .Select(x => { return x?.ShowTitle == true ? x.Title : ""; })
            .BindTo(this, x => x.Title);


            //Logic that avoids flickering while IsLoading changes
            //If IsLoading is true, it publishes immediately, otherwise waits for 500 ms.
            _isBusy = this.Loader.WhenAnyValue(x => x.IsLoading)
            .Throttle(x => (x ? Observable.Return(0L) : Observable.Timer(TimeSpan.FromMilliseconds(500))))
            .DistinctUntilChanged()
            .ToProperty(this, x => x.IsBusy, false, scheduler: XamarinDispatcherScheduler.Current);
        }

        void pageUpdate()
        {
            // A notification that arrives while a fetch is running is dropped, not queued. Nothing
            // happens unless a subclass turns ShouldHandlePageUpdates on.
            if (ShouldHandlePageUpdates == false || fetching) return;

            fetching = true;

            Task.Run(async () => {

                try
                {
                    await reloadPage();

                }
                catch (System.Exception e)
                {
                    logger.ErrorException("page update error", e);
                }
                finally
                {
                    fetching = false;
                }
            });
        }


        /// <summary>
        /// Errors are logged and swallowed, so callers awaiting this always complete normally. A
        /// fetched page reaches Page only through pageUpdateSubject, which delivers it on the
        /// Xamarin dispatcher.
        /// </summary>
        private Task reloadPage()
        {

            return Task.Run(async () =>
            {

                try
                {
                    var page = await Context.ResolveModule<NavigationPages>().AppPages.FetchAppPage(PageId);

                    this.pageUpdateSubject.OnNext(page);
                }
                catch (System.Exception e)
                {
                    logger.ErrorException("reloadPage error", e);
                }
                finally
                {
                    fetching = false;
                }
            });
        }
        /// <summary>
        /// Forces a fresh server fetch by setting the refetch flag and clearing this page's cache
        /// entries; for PageId "home" the pattern is "app_pages_home_ch_*". This reload skips both
        /// the ShouldHandlePageUpdates check and the fetching guard.
        /// </summary>
        public async Task ForcePageReload()
        {
            AppPagesModule.AppPagesModule.ForceRefetchDataNextTime();
            await Context.ResolveModule<Caching.ICacheModule>().InvalidateCacheFor("app_pages_" + PageId + "_ch_*");
            await reloadPage();
        }

        public IPageNavigator Navigator { get; set; }

        string title = null;

        /// <summary>
        /// Unlike the other properties, this raises PropertyChanged on every set, even when the
        /// value is the same.
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// Subclasses override this to return true to have server notifications trigger page
        /// reloads.
        /// </summary>
        public virtual Boolean ShouldHandlePageUpdates => false;

        /// <summary>
        /// Feeds the same subject as server notifications. It only leads to a reload while
        /// attached, because the sampling subscription exists only then.
        /// </summary>
        public void NotifyPageUpdated()
        {
            this.updateNotification.OnNext(Unit.Default);
        }

        AppPage page;
        public AppPage Page
        {
            get { return page; }
            set
            {
                this.RaiseAndSetIfChanged(ref page, value);
            }
        }

        bool visible;
        public bool Visible
        {
            get { return visible; }
            set
            {
                this.RaiseAndSetIfChanged(ref visible, value);
            }
        }

        bool isAttached;
        public bool IsAttached
        {
            get { return isAttached; }
            set
            {
                this.RaiseAndSetIfChanged(ref isAttached, value);
            }
        }

        public virtual async Task Appearing()
        {
            Visible = true;
        }
        public virtual async Task Disappearing()
        {
            Visible = false;
        }

        public virtual void Load()
        {
        }
        /// <summary>
        /// Builds the "burgermenu" page view model bound to this page's Navigator.
        /// </summary>
        public async Task<IPageViewModel> GetBurgerMenu()
        {
            var burgerMenu = await Pages.GetPageViewModel("burgermenu", null, Navigator,"", null);
            return burgerMenu;
        }
        public async Task ShowNotifications()
        {
            await Navigator.PushAsync(Build.ViewModel(() => new NotificationPageViewModel(Context)));

        }
        protected async Task Logout()
        {
            // Auth is cleared and the browser cache emptied before the sync page replaces the
            // whole navigation stack.
            AppAuth.Logout();
            Container.Default.Resolve<IDeviceHelper>().ClearBrowserCache();
            await Navigator.SetNewRootAsync(Build.ViewModel(() => new SyncPageViewModel(Context)));
        }
        protected async Task GoToProfiloPage()
        {
            await Navigator.PushAsync(Build.ViewModel(() => new ProfileViewModel(Context)));
        }
        protected async Task GoToChangePasswordPage()
        {
            await Navigator.PushAsync(Build.ViewModel(() => new ChangePasswordViewModel(Context)));
        }
        protected async Task GoToAboutPage()
        {
            await Navigator.PushAsync(Build.ViewModel(() => new InfoAppViewModel(Context)));
        }
        /// <summary>
        /// Hook that lets subclasses act before a language change navigates back to the root.
        /// </summary>
        protected virtual async Task BeforeNavigateFromMenu()
        {

        }

        private async Task DownloadOfflinePages()
        {
            // Every label comes from the catalog, so the dialog appears in the current language.
            bool answer = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("ConfermaDownload"), "", Catalog.GetValue("Accept"), Catalog.GetValue("Cancel"));
            if (answer == true)
            {
                await OfflineM.DownloadForOffline();
            }
        }

        /// <summary>
        /// Built on the first ChangeLanguage call and reused after that. It is rebuilt only while
        /// it is still empty, for example when the language list came back empty.
        /// </summary>
        List<ActionSheetOption> optionsList;

        protected async Task ChangeLanguage()
        {
            if (optionsList == null || !optionsList.Any())
            {
                optionsList = new List<ActionSheetOption>();
                var languages = await DLM.GetLanguagesList();
                foreach (var language in languages)
                {
                    // Each option captures its own language, so picking an entry switches to that
                    // entry's lowercased code.
                    optionsList.Add(new ActionSheetOption(language.Name.ToUpper(), async () =>
                    {
                        await this.BeforeNavigateFromMenu();
                        await this.ChangeCatalogLanguage(language.Code.ToLower());
                    }));

                }
            }
            UserDialogs.Instance.ActionSheet(new ActionSheetConfig() { Options = optionsList, Cancel = new ActionSheetOption(Catalog.GetValue("Cancel"), null) });
        }

        private async Task ChangeCatalogLanguage(string lang)
        {
            // The choice is saved before the catalog changes, and the page channel is then aligned
            // with the catalog's lowercased language. Navigating to "!root" rebuilds the UI in the
            // new language.
            Pers.SetObject(Globals.UserLanguageKey, lang);
            await Catalog.SetLanguage(lang);
            Pages.AppPages.CurrentChannel = Catalog.GetLanguage().ToLower();
            await this.Pages.NavigatePage("!root", Navigator, null);
        }

        public virtual void Attached()
        {
            // A null subscriptions field means not attached, so repeated Attached calls do nothing
            // until Detached runs.
            if (this.subscriptions == null)
            {
                IsAttached = true;
                // Switch drops the previous page's notification stream whenever PageId changes,
                // and an empty PageId subscribes to nothing. Sample collapses bursts: five
                // notifications within 300 ms cause a single pageUpdate at the next one-second
                // tick.
                this.subscriptions = new CompositeDisposable
                {
                    this.WhenAnyValue(x => x.PageId)
                            .Select(x => !string.IsNullOrEmpty(x) ? this.Context.ResolveModule<NotificationModule>().PageUpdated(x) : Observable.Never<Unit>())
                            .Switch()
                            .Subscribe(this.updateNotification),
                        this.updateNotification.Sample(TimeSpan.FromSeconds(1))
                        .Subscribe(_ => this.pageUpdate()),
                };

                logger.Debug($"[{PageId}:{this.GetType().Name}] - Attached");
                // Subclasses get the same CompositeDisposable, so anything they add here is
                // disposed on Detached.
                this.whenAttached(this.subscriptions);
            }
        }

        protected virtual void whenAttached(CompositeDisposable subs)
        {
            // no-op
        }


        public virtual void Detached()
        {
            // Disposing stops the notification pipeline. Setting the field back to null lets a
            // later Attached rebuild it.
            if (this.subscriptions != null)
            {
                IsAttached = false;
                logger.Debug($"[{PageId}:{this.GetType().Name}] - Detached");
                this.subscriptions.Dispose();
                this.subscriptions = null;
            }
        }

        public async Task<bool> DisplayAlert(string title, string message, string cancel, string accept)
        {
            // An empty cancel or accept label is replaced with its localized default, and the
            // command receives four strings: title, message, cancel, accept.
            if (String.IsNullOrEmpty(cancel))
                cancel = Catalog.GetValue("Cancel");
            if (String.IsNullOrEmpty(accept))
                accept = Catalog.GetValue("Accept");
            return await DisplayAlertCommand.Execute(new string[] { title, message, cancel, accept });
        }

        /// <summary>
        /// Sends three strings with no accept label, and title defaults to an empty string.
        /// </summary>
        public async Task<bool> DisplayAlert(string message, string title = "", string cancel = "")
        {
            if (String.IsNullOrEmpty(cancel))
                cancel = Catalog.GetValue("Cancel");
            return await DisplayAlertCommand.Execute(new string[] { title, message, cancel });
        }
    }
}
