/*
 * Backs a list page of work log items, turning each fetched item into a row with up to four
 * preview strings. The page payload's "fields" array says which item fields appear in which
 * preview slot and, for new items, whether a people search must come first. Data loads once on the
 * first Appearing after Load, again when the user pulls to refresh, and silently on every page
 * update the base class reports. A failed load that is not silent shows an alert and pops the
 * page, while silent reloads fail quietly.
 */
using System;
using System.Reactive;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Input;

using AppCore;
using AppCore.Interfaces;

using AppPagesModule;
using EventsApp.Core;
using EventsApp.Core.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo.Interfaces;
using Build = Nostromo.Build;
using Nostromo.Navigation;

using ReactiveUI;

using Acr.UserDialogs;
using EventsApp.API;

namespace EventsApp.Core
{
    public class WorkLogListPageViewModel : BaseViewModel
    {
        public readonly ReactiveCommand<Cell, Unit> ShowItemCommand;

        public readonly ReactiveCommand<Unit, Unit> NewItemCommand;

        private IEnumerable<dynamic> dataSource;

        private bool isRefreshing;


        private CultureInfo cui;


        /// <summary>
        /// Preview slots 1 to 4, filled from the payload fields by LoadData and read when items are
        /// converted to cells.
        /// </summary>
        private WorkLogField previewField1;
        private WorkLogField previewField2;
        private WorkLogField previewField3;
        private WorkLogField previewField4;



        public AppPagesModule.AppPagesModule AppPages { get; set; }

        string[] userClaims;

        /// <summary>
        /// Page updates are ignored while a load is running, so a refresh in progress is not
        /// restarted by update notifications.
        /// </summary>
        public override bool ShouldHandlePageUpdates => !isRefreshing;

        public IEnumerable<dynamic> DataSource { get => dataSource; set => this.RaiseAndSetIfChanged(ref dataSource, value); }

        /// <summary>
        /// Backs RefreshCommand with a non-silent load, so an error still alerts and pops the page;
        /// anything thrown after that is swallowed here.
        /// </summary>
        public async Task ReloadData() 
        {
            try {
                IsRefreshing = true;

                await LoadData(false);

                return;
            }
            catch (Exception ex) {
                return;
            }
            finally {
                IsRefreshing = false;
            }
        }
        public ICommand RefreshCommand { get; set; }
        public bool IsRefreshing { get => isRefreshing; set => this.RaiseAndSetIfChanged(ref isRefreshing, value); }

        public WorkLogListPageViewModel(IAppCoreContext context,
            AppPagesModule.AppPage page,
            string pageId
            ) : base(context) {


            IsRefreshing = false;
            RefreshCommand = ReactiveCommand.Create(() => ReloadData());

            ShowItemCommand = ReactiveCommand.CreateFromTask<Cell>(cell => Navigator.PushAsync(Build.ViewModel(() => new WorkLogItemViewModel(context, page, cell.Item)), true));

            NewItemCommand = ReactiveCommand.CreateFromTask(async () => {
                // A missing "fields" entry yields an empty array, which sends the user straight to
                // the new-item page.
                WorkLogField[] fields = Page.Payload["fields"]?.ToObject<WorkLogField[]>() ?? new WorkLogField[] { };
                var searchUserField = fields.FirstOrDefault(f => f.Type == "searchuser" && f.Mandatory);



                // Only a searchuser field marked mandatory opens the people search first; every
                // other case opens the plain new-item form, both as modal pages.
                if(searchUserField != null && searchUserField.Mandatory) {
                    await Navigator.PushModalAsync(Build.ViewModel(() => new WorkLogPeopleSearchViewModel(context, page, searchUserField)), true);
                }
                else {
                    await Navigator.PushModalAsync(Build.ViewModel(() => new NewWorkLogItemViewModel(context, page)), true);
                }
            });


            cui = CultureInfo.CurrentCulture;

        }

        /// <summary>
        /// Returns an empty string when the field is absent, has no key, or the item payload lacks
        /// that key.
        /// </summary>
        private string previewField(WorkLogField field, WorkLogItem item, bool addTitle)
        {
            if(string.IsNullOrEmpty(field?.Key)) return "";

            if(item.Payload.GetValue(field.Key) == null) return "";

            var prefix = addTitle ? field?.Title + ": " : "";

            // Date fields stored as integers are converted with Timestamp and printed as short
            // dates in the current culture; dates stored any other way fall through to the generic
            // string conversion.
            if(field.Type == "date" && item.Payload[field.Key].Type == JTokenType.Integer)
                return prefix + Timestamp.ToDateTime(item.Payload[field.Key].ToObject<long>()).ToString("d", cui);
            else if(field.Type == "searchuser"){
                Dictionary<string, string> data = null;

                try {
                    // The stored value must be a JSON object of strings that contains the field's
                    // own key. For example, a field with key "owner" whose value is
                    // {"owner":"text"} shows "text". Invalid JSON gives an empty string, and no
                    // title prefix is applied in this branch.
                    data = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Payload.GetValue(field?.Key)?.ToString());
                }
                catch(Exception ex) {
                    return "";
                }

                return data != null && data.TryGetValue(field.Key, out var value) ? value ?? "" : "";
            }


            return prefix + Convert.ToString(item.Payload.GetValue(field?.Key), cui);
        }
                                                               


        /// <summary>
        /// Slots 1 and 2 show bare values. Slot 3 falls back to the author's display name and slot
        /// 4 to the local short creation date when no field is configured for them; configured
        /// fields in these two slots are shown with their title.
        /// </summary>
        protected Cell ConvertWorklogItemToCellViewModel(WorkLogItem item)
        {
            var itemViewModel =  new Cell()
                                 {
                                     Item = item,
                                     PreviewItem1 = previewField(previewField1, item, false),
                                     PreviewItem2 = previewField(previewField2, item, false),
                                     PreviewItem3 = !string.IsNullOrEmpty(previewField3?.Key) ? previewField(previewField3, item, true)
                                                        : item.AuthorDisplayName,
                                     PreviewItem4 = string.IsNullOrEmpty(previewField4?.Key) ? Timestamp.ToDateTime(item.CreationTs).ToLocalTime().ToString("d", cui.DateTimeFormat)
                                                        : previewField(previewField4, item, true),
                                 };

            return itemViewModel;
        }

        protected override void whenAttached(System.Reactive.Disposables.CompositeDisposable subs)
        {
            base.whenAttached(subs);

            // Update-driven reloads are silent, so a failure there neither alerts nor closes the
            // page; the subscription ends when the composite is disposed.
            subs.Add(pageUpdated.Subscribe(async x => await LoadData(true)));
        }

        /// <summary>
        /// Set by Load and cleared by the first Appearing, so one Load produces one automatic fetch
        /// however often the page reappears.
        /// </summary>
        bool first = false;

        public override void Load()
        {
            base.Load();

            first = true;
        }

        public override async Task Appearing()
        {

            if(first) {
                first = false;
                await LoadData();
            }             

            await base.Appearing();
        }

        private async Task LoadData(bool silent = false)
        {
            try
            {
                IsRefreshing = true;
                
                // Preview slots are re-read from the payload on every load, so a changed field
                // configuration takes effect on the next reload.
                WorkLogField[] fields = Page.Payload["fields"]?.ToObject<WorkLogField[]>() ?? new WorkLogField[] { };


                // When several fields share a preview position, only the first one in the array is
                // used.
                previewField1 = fields.Where(x => x.PreviewPosition == 1).FirstOrDefault();
                previewField2 = fields.Where(x => x.PreviewPosition == 2).FirstOrDefault();
                previewField3 = fields.Where(x => x.PreviewPosition == 3).FirstOrDefault();
                previewField4 = fields.Where(x => x.PreviewPosition == 4).FirstOrDefault();


                // Items are fetched for this page's id through the work log module resolved from
                // the context, and each item is projected through
                // ConvertWorklogItemToCellViewModel.
                DataSource = (await Context.ResolveModule<WorkLogModule>().FetchWorklogItems(PageId))
                                .Select(ConvertWorklogItemToCellViewModel);
            }
            catch (Exception Ex)
            {
                if (!silent)
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorPageCreation"));

                    await Navigator.PopAsync();
                }
            }
            finally
            {
                IsRefreshing = false;
            }
        }


        /// <summary>
        /// Bindable row holding the source item and its four precomputed preview strings;
        /// ShowItemCommand opens the item view from its Item.
        /// </summary>
        public class Cell : ReactiveObject
        {
            private WorkLogItem item;

            private string previewItem1;
            private string previewItem2;
            private string previewItem3;
            private string previewItem4;


            public WorkLogItem Item { get => item; set => this.RaiseAndSetIfChanged(ref item, value); }
            public string PreviewItem1 { get => previewItem1; set => this.RaiseAndSetIfChanged(ref previewItem1, value); }
            public string PreviewItem2 { get => previewItem2; set => this.RaiseAndSetIfChanged(ref previewItem2, value); }
            public string PreviewItem3 { get => previewItem3; set => this.RaiseAndSetIfChanged(ref previewItem3, value); }
            public string PreviewItem4 { get => previewItem4; set => this.RaiseAndSetIfChanged(ref previewItem4, value); }
        }
    }

}
