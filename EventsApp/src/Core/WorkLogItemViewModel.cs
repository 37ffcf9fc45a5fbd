/*
 * Shows one work-log entry as a list of title/content cells and keeps it current. The constructor
 * builds the cells once from the given item. Once attached, every page update refetches the page's
 * work log through WorkLogModule, picks the entry with the same Id and rebuilds the cells. The
 * first cell is always the author and creation time. The rest follow the payload's field
 * definitions in Pos order, each value formatted by field type with the captured culture. The edit
 * command opens the entry modally in NewWorkLogItemViewModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using System.Linq;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.API;
using Nostromo;
using ReactiveUI;
using Xamarin.Forms;
using AppCore.DeferredAppContentModule;
using System.Net.Http;
using AppCore;
using EventsApp.CustomControls.Cells;
using MvvmHelpers;
using Nostromo.Interfaces;
using Newtonsoft.Json.Linq;

namespace EventsApp.Core
{
    public class WorkLogItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Plain holder for one displayed row. Its auto-properties raise no change notifications,
        /// so updates reach the view only by replacing DataSource.
        /// </summary>
        public class Cell : ReactiveObject
        {
            public Cell() { }
            public string Title { get; set; }
            public string Content { get; set; }
        }

        public readonly ReactiveCommand<Unit, Unit> EditItemCommand;

        WorkLogItem item;

        IEnumerable<object> dataSource;
        public IEnumerable<object> DataSource { get => dataSource; set => this.RaiseAndSetIfChanged(ref dataSource, value);}

        /// <summary>
        /// Captured once at construction and used for every later format, including reloads.
        /// </summary>
        CultureInfo cui;

        public override bool ShouldHandlePageUpdates { get => true; }

        public WorkLogItemViewModel(IAppCoreContext context, AppPage page, WorkLogItem item) : base(context)
        {
            cui = CultureInfo.CurrentCulture;

            Page = page;
            PageId = page.CorrelationId;

            this.item = item;

            displayData(item);

            EditItemCommand = ReactiveCommand.CreateFromTask(() => EditItem(item));
        }

        public async Task EditItem(WorkLogItem item)
        {
            await Navigator.PushModalAsync(Nostromo.Build.ViewModel<NewWorkLogItemViewModel>(() => new NewWorkLogItemViewModel(Context, Page, item)));

        }

        protected override void whenAttached(CompositeDisposable subs)
        {
            base.whenAttached(subs);

            // Each emission of pageUpdated triggers a reload. The subscription is kept in subs
            // alongside those the base class adds.
            subs.Add(pageUpdated
                .Subscribe(async (x) =>
                {
                    await reloadItemAsync();
                }));
        }

        private async Task reloadItemAsync()
        {
            var module = Context.ResolveModule(typeof(WorkLogModule)) as WorkLogModule;
            var worklog = await module?.FetchWorklogItems(PageId);
            // Only an entry whose Id equals the current one replaces it; if none is found, the
            // displayed cells stay as they are.
            var item = worklog?.FirstOrDefault(i => i.Id.Equals(this.item.Id));
            if (item != null)
            {
                this.item = item;
                displayData(item);
            }
        }

        private void displayData(WorkLogItem item)
        {
            // Field definitions come from the page payload's "fields" array. With no payload or no
            // such key the array is empty, and only the author cell is shown.
            var fields = (Page.Payload?["fields"]?.ToObject<WorkLogField[]>()) ?? new WorkLogField[] { };
            var cells = new List<Cell>();
            // The creation timestamp is converted by Timestamp.ToDateTime, made local and
            // formatted with the culture's standard "U" pattern.
            cells.Add(new Cell { Title = item.AuthorDisplayName, Content = Timestamp.ToDateTime(item.CreationTs).ToLocalTime().ToString("U", cui.DateTimeFormat) });
            cells.AddRange(fields.OrderBy(x=>x.Pos).Select(f =>
            {
                var dataValue = item.Payload.GetValue(f.Key);

                // A missing key gives null, which shows as "-". Otherwise the token's
                // culture-formatted string is the default, which the type branches below may
                // replace.
                var dataString = Convert.ToString(dataValue ?? "-", cui);

                if (f.Type == "date")
                {
                    // A date field may hold a number. It is read as float, cast to long and turned
                    // into a DateTime token, so the Date check below can format it; for example,
                    // Integer 1000 becomes the Date token for Timestamp.ToDateTime(1000).
                    if (dataValue?.Type == JTokenType.Float || dataValue?.Type == JTokenType.Integer)
                        dataValue = JToken.FromObject(Timestamp.ToDateTime((long)dataValue.ToObject<float>()));

                    // Only Date tokens get the long-date "D" format; other token types keep the
                    // default string.
                    if (dataValue?.Type.Equals(JTokenType.Date) ?? false)
                        dataString = dataValue.ToObject<DateTime>().ToString("D", cui);
                }

                if (f.Type == "singlechoice" && dataValue != null)
                {
                    // The stored value is matched to an answer title ignoring case, and the
                    // answer's own spelling is shown. For example, stored "yes" with answer "Yes"
                    // displays "Yes"; no match keeps the default string.
                    WorkLogAnswer answer = f.Answers.FirstOrDefault(a => a.Title.Equals(dataValue.ToString(), StringComparison.OrdinalIgnoreCase));
                    int indexOfAnswer = f.Answers.ToList().IndexOf(answer);

                    if (indexOfAnswer >= 0)
                        dataString = f.Answers.ElementAt(indexOfAnswer).Title;
                }

                if (f.Type == "searchuser" && dataValue != null)
                {
                    // The value is expected to be JSON text for a string dictionary, and the shown
                    // text is the entry under the field's own key. Invalid JSON, a missing key or
                    // a blank entry all leave "-".
                    dataString = "-";
                    string dataStr = dataValue.ToString();
                    if (!String.IsNullOrWhiteSpace(dataStr))
                    {
                        Dictionary<string, string> data = null;
                        try { data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(dataStr); }
                        catch (Newtonsoft.Json.JsonException) { }
                        string dataId = null;
                        data?.TryGetValue(f.Key, out dataId);
                        if (!String.IsNullOrWhiteSpace(dataId))
                            dataString = dataId;
                    }
                }

                return new Cell { Title = f.Title, Content = dataString };
            }));


            // Assigning a new list raises the change notification that refreshes the cells.
            DataSource = cells; 
        }
    }
}
