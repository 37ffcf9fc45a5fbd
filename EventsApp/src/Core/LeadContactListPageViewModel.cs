/*
 * Lists the business cards of one lead module, filters them by a search string and reorders them
 * on request. Appearing fills LeadModule.MyCompanies from the payload, loads the cards and
 * subscribes to a shared subject, and Disappearing disposes that subscription. The same subject is
 * handed to each detail page this list opens, so any value pushed into it while the list is
 * subscribed reloads the cards. _allItems holds the full sorted set, and Source holds only the
 * entries that match the current search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.Interfaces;
using MvvmHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
    public class LeadContactListPageViewModel : BaseSearchViewModel
    {
        private IEnumerable<BusinessCardCellModel>                 _allItems;
        public  LeadGenerationModule               LeadModule   { get; set; }
        private string                             _moduleId;
        private System.Reactive.Subjects.Subject<int> _cardObs;
        private IDisposable _cardToken;
        private JObject _payload;
        public ICommand  OpenCardDetailCommand {
            get;
            set;
        }
        public ExtraObservableCollection<BusinessCardCellModel> Source
        {
            get { return _source; }
            set { this.RaiseAndSetIfChanged(ref _source, value); }
        }
        private ExtraObservableCollection<BusinessCardCellModel> _source = new ExtraObservableCollection<BusinessCardCellModel>();

        public LeadContactListPageViewModel(IAppCoreContext context, string title, JObject payload) : base(context)
        {
            Title      = title;
            _payload   = payload;
            _moduleId  = payload["moduleId"]?.ToString();
            _cardObs   = new System.Reactive.Subjects.Subject<int>();
        }

        public override void Load()
        {
            base.Load();

            // The parameter is a card's correlation id. The command is passed to
            // GetBusinessCardData on every refresh, so Load has to run before the first
            // RefreshCardsList.
            OpenCardDetailCommand   = ReactiveCommand.CreateFromTask<string>(cId => NavToCardDetail(cId));
            SearchPlaceholder       = Catalog.GetValue("Search");
        }

        public override async Task Appearing()
        {
            await base.Appearing();

            // myCompanies
            LeadModule.MyCompanies = GetMyCompanies();

            await RefreshCardsList();
            // The subscription starts only after the first load and is disposed in Disappearing,
            // so cards are reloaded only while the page is shown. The int value is ignored.
            _cardToken = _cardObs.Subscribe(async n => {
                await RefreshCardsList();
            });
        }
        
        private Dictionary<string, string> GetMyCompanies()
        {
            try
            {
                var jsonCompanies = _payload["myCompanies"];
                // The whole JSON text is uppercased before parsing, so company ids and names both
                // come out in capitals. A missing myCompanies entry, or text that is not a
                // string-to-string object, ends in the catch and yields null.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonCompanies.ToString().ToUpper());
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override Task Disappearing()
        {
            _cardToken?.Dispose();
            return base.Disappearing();
        }

        private async Task RefreshCardsList()
        {
            using (UserDialogs.Instance.Loading())
            {
                // Card data is fetched off the UI thread; SearchText and Source are updated
                // after returning to the caller's thread.
                await Task.Run(() =>
                {
                    // GetBusinessCardData runs here, but the newest-first ordering is a deferred
                    // LINQ query, so the sort runs later when TextChanged enumerates it.
                    _allItems  = LeadModule.GetBusinessCardData(OpenCardDetailCommand, _moduleId).OrderByDescending(i => i.CreatedOn);
                });
                // This clears any earlier search and shows every card, because every string
                // contains the empty string.
                SearchText = "";
                TextChanged("");
            }
        }

        public override void TextChanged(string t)
        {
            if (_allItems?.Any() == true)
            {
                // Case-insensitive substring search over name, email and company joined together.
                // For example, "acme" matches a card whose email ends in "@acme.com", even when
                // its Company is null.
                var filteredData = _allItems.Where(b => (b.FullName + b.Email + (b.Company ?? "")).ToLower().Contains(t.ToLower()));
                Source.ReplaceRange(filteredData);
            }
            else
            {
                Source.Clear();
            }
        }

        public void OrderMenuTapped()
        {
            // Each option sorts the full set again and reapplies the current search. LINQ OrderBy
            // is stable, so cards tied on the new key keep their previous relative order.
            UserDialogs.Instance.ActionSheet(new ActionSheetConfig()
            {
                Options = new List<ActionSheetOption>
                {
                    new ActionSheetOption("Surname", () => { _allItems = _allItems.OrderBy(b => b.Surname); TextChanged(SearchText); }),
                    new ActionSheetOption("Date", () => { _allItems = _allItems.OrderByDescending(b => b.CreatedOn); TextChanged(SearchText); }),
                    new ActionSheetOption("Company", () => { _allItems = _allItems.OrderBy(b => b.Company); TextChanged(SearchText); }),
                },
                Cancel = new ActionSheetOption("Cancel")
            });
        }

        public async Task AddNewCard()
        {
            // A null correlation id is passed here, while NavToCardDetail passes an existing
            // card's id. Both pass _cardObs, so the detail page can trigger a reload of this list.
            await Navigator.PushAsync(Build.ViewModel(() => new LeadBusinessCardDetailViewModel(Context, null, _payload, _cardObs)));
        }

        public async Task NavToCardDetail(string correlationId)
        {
            await Navigator.PushAsync(Build.ViewModel(() => new LeadBusinessCardDetailViewModel(Context, correlationId, _payload, _cardObs)));
        }
    }
}
