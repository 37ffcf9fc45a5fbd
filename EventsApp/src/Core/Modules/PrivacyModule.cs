/*
 * Walks the user through server-provided privacy documents for the current language, showing only
 * those not yet accepted, then sets the home page as root. Acceptance is recorded by storing each
 * document's MD5Text in persistence under a fixed key, so it is tied to that value rather than to
 * the document's position. Navigator and Context are assigned from outside and need to be set
 * before any navigation method runs.
 */
using System;
using System.Collections.Generic;
using AppCore;
using AppCore.Interfaces;
using EventsApp.Core.Handler;
using EventsWS.Models;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using System.Threading.Tasks;
using Acr.UserDialogs;

namespace EventsApp.Core.Modules
{
    public class PrivacyModule : IAppModule
    {
        /// <summary>
        /// Documents in server order; step numbers index this list, which stays empty until
        /// RequestPrivacy succeeds.
        /// </summary>
        private List<PrivacyModel> _privacy;
        public IAppCoreContext Context { get; set; }
        public IPageNavigator Navigator { get; set; }
        IAppCatalog Catalog { get; set; }
        IRestAppModule Rest { get; set; }
        IPersistenceAppModule Persistance { get; set; }
        NavigationPages Pages { get; set; }

        NotificationNavigationHandler notificationHandler { get; set; }

        public const string PRIVACY_ACCEPTED_KEY = "privacyaccepted";

        public PrivacyModule(IRestAppModule rest, IAppCatalog catalog, IPersistenceAppModule persistence, NavigationPages pages, NotificationNavigationHandler handler)
        {
            this.Rest = rest;
            this.Catalog = catalog;
            this.Persistance = persistence;
            this.Pages = pages;
            this.notificationHandler = handler;
            _privacy = new List<PrivacyModel>();
        }

        public async Task RequestPrivacy()
        {
            var lang = Catalog.GetLanguage().ToLower();
            // The channel is the catalog language lowercased; on failure the previous list is
            // kept.
            var result = await Rest.Get($"/privacy/usersprivacy/?channel={lang}");

            if (result.Success)
            {
                _privacy = result.ContentAs<List<PrivacyModel>>();
            }
        }

        public async Task ShowPrivacy()
        {
            await RequestPrivacy();
            await NavigateToPrivacyStep(0);
        }

        /// <summary>
        /// Uses the list already loaded and replaces the root; with an empty list it goes straight
        /// home.
        /// </summary>
        public async Task CheckPrivacy()
        {
            await NavigateToPrivacyStep(newRoot: true);
        }

        public async Task AcceptPrivacy(int step)
        {
            // step must index the current list; the hash is added once and the list saved back
            // before moving on.
            var acceptedPrivacy = Persistance.GetObject<List<string>>(PRIVACY_ACCEPTED_KEY) ?? new List<string>();

            var privacyText = _privacy[step].MD5Text;

            if (!acceptedPrivacy.Contains(privacyText))
            {
                acceptedPrivacy.Add(privacyText);
            }

            Persistance.SetObject(PRIVACY_ACCEPTED_KEY, acceptedPrivacy);
            await NavigateToPrivacyStep(step + 1);
        }

        public async Task DeclinePrivacy()
        {
            await Navigator.SetNewRootAsync(Build.ViewModel<LoginPageViewModel>(() => new LoginPageViewModel(Context)));
        }

        private async Task NavigateToPrivacyStep(int step = 0, bool newRoot = false)
        {
            if (step < _privacy.Count)
            {
                // Accepted steps are skipped recursively with newRoot kept: with three documents
                // and the first two accepted, step 0 shows index 2.
                if (!IsAccepted(_privacy[step]))
                {
                    var viewModel = Build.ViewModel<PrivacyViewModel>(() => new PrivacyViewModel(Context, _privacy[step], step));

                    if (!newRoot)
                    {
                        await Navigator.PushAsync(viewModel);
                    }
                    else
                    {
                        await Navigator.SetNewRootAsync(viewModel);
                    }
                }
                else
                {
                    await NavigateToPrivacyStep(step + 1, newRoot);
                }
            }
            else
            {
                await NavigateToHome();
            }
        }

        public bool IsAccepted(PrivacyModel privacy)
        {
            var acceptedPrivacy = Persistance.GetObject<List<string>>(PRIVACY_ACCEPTED_KEY) ?? new List<string>();
            return acceptedPrivacy.Contains(privacy.MD5Text);
        }

        /// <summary>
        /// Polls every two seconds until the root page view model is available, passing the same
        /// loading dialog on so only one is shown; it is closed just before the new root is set,
        /// and notification handling is enabled afterwards.
        /// </summary>
        private async Task NavigateToHome(IProgressDialog loader = null)
        {
            loader ??= UserDialogs.Instance.Loading();
            
            var viewModel = await Pages.GetPageViewModel("root", null, Navigator);

            if (viewModel != null)
            {
                loader?.Dispose();
                loader = null;
                await Navigator.SetNewRootAsync(viewModel);
                notificationHandler.CanHandleNotification();
            }
            else
            {
                await Task.Delay(2000);
                await NavigateToHome(loader);
            }
        }
    }
}
