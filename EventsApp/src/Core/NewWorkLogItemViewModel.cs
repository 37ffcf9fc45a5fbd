/*
 * Builds an edit form of one Cell per field from the page's "fields" payload, prefilled from the
 * entry being edited and, for person fields, from a person picked in the search screen. Saving
 * turns the cells back into a JObject keyed by field key and either posts it as a new entry or
 * puts it onto the existing one, then closes the modal. The person search first stores the current
 * input in itemToEdit, without checking mandatory fields, and hands that entry to
 * WorkLogPeopleSearchViewModel. That view model then rebuilds this form as the new navigation
 * root, passing the entry and the picked person back through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Acr.UserDialogs;
using EventsApp.API;
using Nostromo;
using ReactiveUI;
using Xamarin.Forms;
using AppPagesModule;
using AppCore.Interfaces;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using EventsApp.CustomControls.Cells;
using Nostromo.Interfaces;
using Nostromo.Navigation;

namespace EventsApp.Core
{
    /// <summary>
    /// Modal form for a new or edited entry, one cell per server-defined field, saved by posting or
    /// updating on the server.
    /// </summary>
    public class NewWorkLogItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Data holds a per-type value: a string for text and multiline, a DateTime for date, an
        /// int for number, the answer index for singlechoice and the display name for searchuser.
        /// DataSupport holds the answer titles for singlechoice or the person id for searchuser.
        /// </summary>
        public class Cell : ReactiveObject
        {
            private string title;
            private string type;
            private string key;
            private object data;
            private object dataSupport;
            private bool mandatory;
            private bool showIconProfile = false;
            private WorkLogField field;

            /// <summary>
            /// CellTapCommand is set only on searchuser cells and is null otherwise;
            /// IconCellTapCommand is set on every cell and opens a profile by id.
            /// </summary>
            public ReactiveCommand<Unit, Unit> CellTapCommand { get; set; }
            public ReactiveCommand<string, Unit> IconCellTapCommand { get; set; }

            public Cell() { }
            public string Title { get => title; set => this.RaiseAndSetIfChanged(ref title, value); }
            public string Type { get => type; set => this.RaiseAndSetIfChanged(ref type, value); }
            public string Key { get => key; set => this.RaiseAndSetIfChanged(ref key, value); }
            public object Data { get => data; set => this.RaiseAndSetIfChanged(ref data, value); }
            public object DataSupport { get => dataSupport; set => this.RaiseAndSetIfChanged(ref dataSupport, value); }
            public bool Mandatory { get => mandatory; set => this.RaiseAndSetIfChanged(ref mandatory, value); }
            public WorkLogField Field { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }
        }

        public readonly ReactiveCommand<Unit, Unit> SaveItemCommand;
        public readonly ReactiveCommand<Unit, Unit> ExitWithoutSaving;

        /// <summary>
        /// Assigned once by displayForm during construction; as a plain property it raises no
        /// change notification if it is reassigned later.
        /// </summary>
        public IEnumerable<Cell> DataSource { get; set; }

        CultureInfo cui;
        /// <summary>
        /// Null for a new entry; SearchUserCommand may create one with no Id just to carry input,
        /// which SaveItem still treats as new.
        /// </summary>
        WorkLogItem itemToEdit;
        /// <summary>
        /// Picked person shaped as { key: name, key_id: id }, built by the search view model.
        /// </summary>
        JObject searchedUser;

        public override bool ShouldHandlePageUpdates { get => false; }

        /// <summary>
        /// Passed to ProfileViewModel when a cell's profile icon is tapped.
        /// </summary>
        private readonly string[] fieldsToShow = { "company", "role", "note", "country", "email",
                                                    "phone", "cell", "skype", "facebook", "twitter", "linkedin", "organizationunit", "language" };

        /// <summary>
        /// Page, itemToEdit and searchedUser must all be set before displayForm runs, because it
        /// reads all three to build and prefill the cells.
        /// </summary>
        public NewWorkLogItemViewModel(IAppCoreContext context, AppPage page, WorkLogItem item = null, JObject searchedUser = null) : base(context)
        {
            cui = CultureInfo.CurrentCulture;

            Page = page;
            PageId = page.CorrelationId;

            SaveItemCommand = ReactiveCommand.CreateFromTask(SaveItem);

            ExitWithoutSaving = ReactiveCommand.CreateFromTask(Exit);

            itemToEdit = item;

            this.searchedUser = searchedUser;

            displayForm();
        }

        protected override void whenAttached(CompositeDisposable subs)
        {
            // Errors thrown by saving, including missing mandatory fields, are shown as an alert
            // instead of being lost.
            subs.Add(SaveItemCommand.ThrownExceptions
                .Subscribe(async (ex) =>
                {
                    await DisplayAlert(ex.Message, "", "");
                })
            );

            base.whenAttached(subs);
        }

        public async Task Exit()
        {
            // Only a positive answer closes the modal; otherwise the form stays as it is.
            var answer = await DisplayAlert("", Catalog.GetValue("ExitWithoutSave"), "", "");
            if (answer)
                await Navigator.PopModalAsync();
        }

        public async Task SaveItem()
        {
            // The loading indicator is disposed when the using block ends, including when
            // FillItemPayload or the server call throws.
            using (UserDialogs.Instance.Loading())
            {
                var payload = new JObject();
                // Mandatory checks run here, before any server call, so a missing value aborts the
                // save with nothing sent.
                FillItemPayload(payload, false);

                // An entry without an id counts as new; this also covers an entry created only to
                // carry data through the person search.
                if (itemToEdit == null || String.IsNullOrWhiteSpace(itemToEdit.Id))
                    await Context.ResolveModule<WorkLogModule>().PostNewWorkLog(PageId, payload);
                else
                {
                    // The whole payload is replaced with the form's values; stored keys that have
                    // no cell are not carried over.
                    itemToEdit.Payload = payload;
                    await Context.ResolveModule<WorkLogModule>().PutWorkLog(PageId, itemToEdit);
                }
            }

            // Reached only when saving succeeded; a thrown error keeps the form open.
            await Navigator.PopModalAsync();
        }

        /// <summary>
        /// Writes every cell into payload under its key; with ignoreMandatory false an empty
        /// mandatory field throws an ArgumentException naming it.
        /// </summary>
        private void FillItemPayload(JObject payload, bool ignoreMandatory)
        {
            // Defaults are written back into the cells themselves, so they stay in the form after
            // the call, even when a later cell throws.
            foreach (var cell in DataSource)
            {
                if (cell.Data == null)
                {
                    if (cell.Mandatory && !ignoreMandatory)
                        throw new ArgumentException(Catalog.GetValue("AlertMandatoryField") + ": " + cell.Field.Title);

                    // Empty cells get a default so the conversions below have a value; person
                    // cells stay null.
                    switch (cell.Type)
                    {
                        case ("multiline"):
                        case ("text"):
                        case ("singlechoice"):
                            cell.Data = "";
                            break;

                        case ("date"):
                            cell.Data = DateTime.Now;
                            break;

                        case ("number"):
                            cell.Data = 0;
                            break;
                    }
                }
                // A null mandatory value has already thrown above; this catches a text that was
                // entered but left empty.
                if (cell.Type == "multiline" || cell.Type == "text")
                {
                    if (cell.Mandatory && !ignoreMandatory)
                    {
                        if (string.IsNullOrEmpty(cell.Data?.ToString()))
                            throw new ArgumentException(Catalog.GetValue("AlertMandatoryField") + ": " + cell.Field.Title);
                    }
                }

                // Starts as the cell value and is replaced per type below; e.g. a singlechoice
                // index of 1 with answers A, B, C becomes "B", and an index of -1 becomes an empty
                // string.
                var data = cell.Data;

                if (cell.Type == "date")
                {
                    // Relies on date cells always holding a DateTime, which the default above and
                    // displayForm both ensure.
                    var dt = (DateTime)data;
                    // Stores the chosen day at 12:00, dropping the time of day, e.g. 08:30 becomes
                    // 12:00 of the same day.
                    dt = dt.Subtract(dt.TimeOfDay).AddHours(12);
                    // Converted to the numeric timestamp form that displayForm reads back with
                    // Timestamp.ToDateTime.
                    data = Timestamp.FromDateTime(dt);
                }

                // The picker holds the answer index; the answer title is stored, not the index.
                if (cell.Type == "singlechoice" && !String.IsNullOrEmpty(cell.Data.ToString()))
                    data = (int)cell.Data >= 0 ? (cell.DataSupport as IEnumerable<string>).ElementAt((int)cell.Data) : "";

                // With key "owner" this writes { "owner": name, "owner_id": id }; when
                // ignoreMandatory is true and no person was chosen, both values are null but the
                // object is still written.
                if (cell.Type == "searchuser")
                    data = new Dictionary<string, string> { { cell.Key, cell.Data?.ToString() }, { cell.Key + "_id", cell.DataSupport?.ToString() } };

                // Assigns by key, so if two fields share a key, the later cell in Pos order wins.
                payload[cell.Key] = JToken.FromObject(data);
            }
        }

        /// <summary>
        /// Saves the current input, mandatory or not, into itemToEdit so it is refilled when the
        /// search screen rebuilds the form.
        /// </summary>
        private async Task SearchUserCommand(WorkLogField searchUserField)
        {
            // Mandatory checks are skipped so a partly filled form can still be carried through
            // the search.
            var payload = new JObject();
            FillItemPayload(payload, true);

            if (itemToEdit == null)
                itemToEdit = new WorkLogItem();

            itemToEdit.Payload = payload;

            // The search view model gets this same itemToEdit and passes it back into a new form
            // once a person is picked, so the input entered so far is restored there.
            await Navigator.PushAsync(Nostromo.Build.ViewModel<WorkLogPeopleSearchViewModel>(
                    () => new WorkLogPeopleSearchViewModel(Context, Page, searchUserField, itemToEdit)
                ));
        }

        /// <summary>
        /// Empty ids open nothing.
        /// </summary>
        private async Task OpenProfile(string userid)
        {
            // The id comes from the cell's icon tap, e.g. the person id kept in DataSupport.
            if (!string.IsNullOrEmpty(userid))
            {
                await Navigator.PushAsync(Nostromo.Build.ViewModel<ProfileViewModel>(
                   () => new ProfileViewModel(Context, userid, fieldsToShow)
                ));
            }
        }

        private void displayForm()
        {
            // Cells follow the fields' Pos order, as on the read view.
            var fields = (Page.Payload?["fields"]?.ToObject<WorkLogField[]>()) ?? new WorkLogField[] { };
            // A page without a "fields" array gives no cells, so saving would post an empty
            // payload.
            var cells = new List<Cell>();
            foreach (var field in fields.OrderBy(x => x.Pos))
            {
                // A mandatory field titled "Company" shows as "Company (*)"; the singlechoice
                // titles keep field.Answers order, so the stored index selects the same answer in
                // FillItemPayload.
                var cell = new Cell
                {
                    Title = field.Title + (field.Mandatory ? " (*)" : ""),
                    Type = field.Type,
                    Key = field.Key,
                    Mandatory = field.Mandatory,
                    Field = field,
                    Data = field.Type == "date" ? DateTime.Now : null,
                    DataSupport = field.Type == "singlechoice" ? field.Answers.Select(a => a.Title).ToArray() : null,
                    CellTapCommand = (field.Type == "searchuser") ? ReactiveCommand.CreateFromTask(async () => { await SearchUserCommand(field); }) : null,
                    IconCellTapCommand = ReactiveCommand.CreateFromTask<string>(async (userCid) => { await OpenProfile(userCid); })
                };

                if (itemToEdit != null) // case of edit, prefill fields with item data
                {
                    // Yields null when the stored payload has no value for this key.
                    var dataValue = itemToEdit.Payload.GetValue(field.Key);

                    var dataString = dataValue?.ToString();

                    switch (cell.Type)
                    {
                        case "multiline":
                        case "text":
                            // A missing text shows "-", and saving without editing writes that "-"
                            // back.
                            cell.Data = Convert.ToString(dataValue ?? "-", cui);
                            break;

                        case "date":
                            if (dataValue?.Type == JTokenType.Integer || dataValue?.Type == JTokenType.Float)
                                dataValue = JToken.FromObject(Timestamp.ToDateTime((long)dataValue.ToObject<float>()));

                            // Any other token type, such as a plain string, leaves the date at the
                            // current time set when the cell was built.
                            if (dataValue?.Type == JTokenType.Date)
                                cell.Data = dataValue.ToObject<DateTime>();
                            break;

                        case "number":
                            // A missing number leaves the cell empty.
                            if (dataValue != null)
                                cell.Data = Convert.ToInt32(dataValue, cui);
                            break;

                        case "singlechoice":
                            if (String.IsNullOrWhiteSpace(dataString))
                                break;
                            // Matched by title, ignoring case, against the stored answer text.
                            WorkLogAnswer answer = field.Answers.FirstOrDefault(a => a.Title.Equals(dataString, StringComparison.OrdinalIgnoreCase));
                            // Gives -1 when the stored text matches no answer.
                            int indexOfAnswer = field.Answers.ToList().IndexOf(answer);
                            // A -1 index is turned into an empty string by FillItemPayload on
                            // save.
                            cell.Data = Convert.ToInt32(indexOfAnswer, cui);
                            break;

                        case "searchuser":
                            if (String.IsNullOrWhiteSpace(dataString))
                                break;

                            // The stored value is the JSON text of the { key, key_id } object
                            // written by FillItemPayload.
                            Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(dataString);
                            // TryGetValue leaves the out value null when the key is absent; only a
                            // non-blank name fills the cell.
                            data.TryGetValue(field.Key, out string dataName);
                            data.TryGetValue(field.Key + "_id", out string dataId);
                            if (!String.IsNullOrWhiteSpace(dataName))
                            {
                                cell.Data = dataName;
                                cell.DataSupport = dataId;
                            }
                            break;
                    }
                }

                // A person picked in the search overrides any person loaded from the edited entry.
                if(field.Type == "searchuser" && searchedUser != null)
                {
                    // Read with the same key and key_id names that the search view model used to
                    // build this object.
                    string dataName = searchedUser.GetValue(field.Key)?.ToString();
                    string dataId = searchedUser.GetValue(field.Key + "_id")?.ToString();
                    if (!String.IsNullOrWhiteSpace(dataName))
                    {
                        cell.Data = dataName;
                        cell.DataSupport = dataId;
                    }
                }

                cells.Add(cell);
            }

           
            // The list is complete before assignment, so the form never binds to a half-built set
            // of cells.
            DataSource = cells;
        }
    }
}
