/*
 * Shows a page as a list of cells built from the page's JSON payload and rebuilds that list when
 * the page changes. CreatePage takes the "cells" array from the current page, turns each cell into
 * a view model, sorts them by Ordine and publishes them as DynControls. The list is built either
 * during Load or on the first Appearing after Load, depending on CreateOnAppearing. ReloadData
 * clears caches and fetches the page again from the server. A pageUpdated subscription rebuilds
 * the list silently whenever a new page arrives.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.API;
using Newtonsoft.Json.Linq;
using Nostromo.Attributes;
using Nostromo.Navigation;
using ReactiveUI;
using Rg.Plugins.Popup.Extensions;
using UserDialogs = Acr.UserDialogs.UserDialogs;
using Xamarin.Forms;
using EventsApp.Core.Modules;
using Rg.Plugins.Popup.Contracts;

namespace EventsApp.Core
{
    [PageViewModel(Abstract = true)]
    public class ListPageViewModel : ListBaseViewModel
    {
        /// <summary>
        /// The current page definition. ReloadData and the pageUpdated subscription replace it, and
        /// CreatePage reads its payload.
        /// </summary>
        private AppPagesModule.AppPage _page;
        private DynamicListSource _dynControls;
        /// <summary>
        /// Used only by ReloadData to fetch this same page again.
        /// </summary>
        private readonly string pageId;
        private bool isRefreshing;
        private string[] userClaims;
        /// <summary>
        /// Set by Load and cleared by the next Appearing, so the deferred build runs once after
        /// each Load.
        /// </summary>
        private bool first;

        public AppPagesModule.AppPagesModule AppPages { get; set; }

        /// <summary>
        /// Reports false while a manual reload is running, so updates pushed during a reload are
        /// not handled at the same time.
        /// </summary>
        public override bool ShouldHandlePageUpdates => !isRefreshing;

        public DynamicListSource DynControls
        {
            get => _dynControls;
            set => this.RaiseAndSetIfChanged(ref _dynControls, value);
        }

        public string Title => _page.Title;

        public async Task ReloadData()
        {
            try
            {
                IsRefreshing = true;
                // Moving the reset point to now, clearing the server RAM cache and clearing the
                // avatar list make the fetch below, and anything that reads them later, load fresh
                // data.
                AppPagesModule.AppPagesModule.CacheExpirationResetPoint = DateTime.Now;
                Context.ResolveModule<InternalServerModule>().ClearRamCache();
                Context.ResolveModule<AvatarManagerModule>().InvalidateAvatarsList();
                var page = await AppPages.FetchAppPage(pageId, bypassCache: true);
                _page = page;
                await CreatePage();
            }
            catch (Exception)
            {
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        public ICommand RefreshCommand { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set => this.RaiseAndSetIfChanged(ref isRefreshing, value);
        }

        // the uid is needed to reload the page if something has changed
        public ListPageViewModel(IAppCoreContext context, AppPagesModule.AppPage page, string pageId)
            : base(context)
        {
            this.pageId = pageId;
            _page = page;

            IsRefreshing = false;
            RefreshCommand = ReactiveCommand.Create(() => ReloadData());
        }

        protected override void whenAttached(System.Reactive.Disposables.CompositeDisposable subs)
        {
            base.whenAttached(subs);

            // Silent mode means a bad pushed update leaves the current list in place, with no
            // alert and no navigation back.
            subs.Add(pageUpdated.Subscribe(async x => {
                _page = x;
                await CreatePage(silent: true);
            }));
        }

        public override void Load()
        {
            base.Load();
            first = true;
            userClaims = Context.UserIdentity?.GetClaims();

            if (!CreateOnAppearing)
                Task.Run(async () => await CreatePage()).GetAwaiter().GetResult();
        }

        public override async Task Appearing()
        {
            if (first)
            {
                first = false;
                if (CreateOnAppearing)
                {
                    // The loading indicator stays up until CreatePage has finished, because it is
                    // disposed at the end of this block.
                    using var loader = Loader.Loading("");
                    await Task.Run(async () => await CreatePage());
                }
            }

            await base.Appearing();
        }

        public virtual bool CreateOnAppearing => true;

        private async Task CreatePage(bool silent = false)
        {
            try
            {
                // If the payload has no "cells" or a cell fails to convert, the exception goes to
                // the catch below and DynControls keeps its old value.
                var cells = _page.Payload["cells"]
                    .Select(ConvertCellToVM)
                    .OrderBy(c => c.Ordine)
                    .ToList();

                DynControls = new DynamicListSource(cells);
            }
            catch (Exception)
            {
                if (!silent)
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorPageCreation"));
                    await Navigator.PopAsync();
                }
            }
        }

        protected override async Task NavigateTo(string route, string buttonId, string overrideChannel = null, string buttonTitle = null)
        {
            // Finds the cell whose cellGUID matches the tapped button and passes that cell's
            // payload.options object along; if there is no such cell or no options, null is
            // passed.
            var cell = (Page.Payload["cells"] as JArray)?.FirstOrDefault(x => x["cellGUID"]?.ToString() == buttonId);
            var options = cell?["payload"]?["options"] as JObject;
            await Pages.NavigatePage(route, Navigator, buttonId, overrideChannel, buttonTitle, options);
        }
    }

}
