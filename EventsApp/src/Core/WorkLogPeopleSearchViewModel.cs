/*
 * Lets the user fill a work-log user field by filtering a list of people or by scanning a code. On
 * first appearance it loads everyone in the field's groups once through PeopleModule, then each
 * text change refilters that cached list into Source. A pick builds a JSON object holding the
 * display name under the field key and the correlation id under key + "_id". It then makes a
 * NewWorkLogItemViewModel for the same page and item the new navigation root. Load must run before
 * Appearing, because Appearing passes the command that Load creates to GetPeopleInGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.API;
using EventsApp.Entities;
using MvvmHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace EventsApp.Core
{
    public class WorkLogPeopleSearchViewModel : BaseSearchViewModel
    {
        private AppPage _page;
        private readonly WorkLogField searchUserField;
        private readonly WorkLogItem item;

        /// <summary>
        /// Filtered list for display, refilled in place by TextChanged.
        /// </summary>
        private ExtraObservableCollection<PersonCellModel> _source = new ExtraObservableCollection<PersonCellModel>();
        public ExtraObservableCollection<PersonCellModel> Source { get => _source; set => this.RaiseAndSetIfChanged(ref _source, value); }

        // modules
        public PeopleModule People { get; set; }
        public ProfilesModule Profiles { get; set; }
        public DeferredAppContentModule Content { get; set; }
        public QrCodeModule QrCodeModule { get; set; }

        public ICommand AddWorkLogUserCommand { get; set; }
        public ICommand ExitWithoutSaving { get; internal set; }
        public ICommand OpenBarcodeReaderCommand { get; set; }

        /// <summary>
        /// Cache of every person in the field's groups; filtering never refetches it.
        /// </summary>
        private List<PersonCellModel> _allItems = new List<PersonCellModel>();
        /// <summary>
        /// Guards the one-time load in Appearing, so later appearances keep the cached list and the
        /// current filter.
        /// </summary>
        private bool first = true;



        /// <summary>
        /// item defaults to null and is handed on unchanged to the NewWorkLogItemViewModel built
        /// after a pick.
        /// </summary>
        public WorkLogPeopleSearchViewModel(IAppCoreContext context, AppPage page, WorkLogField searchUserField, WorkLogItem item = null) : base(context)
        {
            _page = page;
            this.searchUserField = searchUserField;
            this.item = item;

            ExitWithoutSaving = ReactiveCommand.CreateFromTask(Exit);

            OpenBarcodeReaderCommand = ReactiveCommand.CreateFromTask(SearchUserByBarcode);
        }

        public async Task Exit()
        {
            var answer = await DisplayAlert("", Catalog.GetValue("ExitWithoutSave"), "", "");
            // Only a confirmed alert closes the modal; otherwise the search stays open.
            if (answer)
                await Navigator.PopModalAsync();
        }

        public override void Load()
        {
            base.Load();

            Title = searchUserField.Title;

            // Takes a person's correlation id. It is handed to GetPeopleInGroup in Appearing, so
            // it has to exist before the first appearance.
            AddWorkLogUserCommand = ReactiveCommand.CreateFromTask((string pId) =>
            {
                return AddWorkLogUser(pId);
            });
        }

        public override async Task Appearing()
        {
            await base.Appearing();
            if (first)
            {
                first = false;

                using (UserDialogs.Instance.Loading(""))
                {
                    _allItems = (await People.GetPeopleInGroup(searchUserField.Groups, AddWorkLogUserCommand, null)).ToList();
                    // Filtering with an empty string shows everyone, since every joined text
                    // contains "".
                    TextChanged("");
                }
            }
        }

        private async Task SearchUserByBarcode()
        {
            try
            {
                var code = await QrCodeModule.ScanCode();
                // A null or empty code returns without any message.
                if (string.IsNullOrEmpty(code))
                    return;

                // Matches CodeIdentifier case-insensitively within the cached list only; entries
                // lacking a person or an identifier never match.
                var user = _allItems.FirstOrDefault(p => p?.Person?.CodeIdentifier?.Equals(code, StringComparison.OrdinalIgnoreCase) ?? false);

                if (user != null)
                {
                    // The object has the same shape as in AddWorkLogUser. For example, field key
                    // "worker" gives {"worker": "Name Surname", "worker_id": correlation id}.
                    var userObj = JObject.FromObject(new Dictionary<string, string> { { searchUserField.Key, user.Person.Name + " " + user.Person.Surname }, { searchUserField.Key + "_id", user.Person.CorrelationId } });
                    // SetNewRootAsync replaces the navigation stack instead of pushing, so the
                    // search page is not returned to.
                    await Navigator.SetNewRootAsync(Nostromo.Build.ViewModel<NewWorkLogItemViewModel>(() => new NewWorkLogItemViewModel(Context, _page, item, userObj)));
                    return;
                }

                await Task.Delay(200);
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorBarcodeNotFound"));
            }
            catch (Exception e)
            {
                // Any failure while scanning or navigating is logged and swallowed, leaving the
                // user on the search page.
                logger.Error("SearchUserByBarcode: " + e);
                return;
            }
        }

        private async Task AddWorkLogUser(string personCorrelationID)
        {
            // The profile is fetched by correlation id rather than taken from the cached list; its
            // name and id fill the field.
            var person = await Profiles.GetProfileByCorrelationId(personCorrelationID);
            var userObj = JObject.FromObject(new Dictionary<string, string> { { searchUserField.Key, person.Name + " " + person.Surname }, { searchUserField.Key + "_id", person.CorrelationId } });

            await Navigator.SetNewRootAsync(Nostromo.Build.ViewModel<NewWorkLogItemViewModel>(() => new NewWorkLogItemViewModel(Context, _page, item, userObj)));
        }

        public override void TextChanged(string t)
        {
            // A person matches when the lowercased term occurs in name, company, language,
            // reference market, code identifier or email joined by '|'. For example, "acme"
            // matches Company "ACME Ltd". A term containing '|' can match across two adjacent
            // fields.
            this.Source.ReplaceRange(_allItems.Where(p => String.Join('|', p.FullName, p.Person.Company ?? "", p.Person.Language ?? "", p.Person.ReferenceMarket ?? "", p.Person.CodeIdentifier ?? "", p.Person.Email ?? "").ToLower().Contains(t.ToLower())));
        }
    }
}
