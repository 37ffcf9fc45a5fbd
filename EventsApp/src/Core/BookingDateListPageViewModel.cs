/*
 * Lists the booking module's available dates as tappable cells and opens the slot schedule for the
 * chosen date. The constructor reads the module id from the page payload. The first Appearing
 * fetches the dates through BookingModule, turns each into a text cell whose route is the date in
 * round-trip form, and publishes the cells through DynControls. A tap reaches NavigateTo, which
 * parses that route back into a DateTime, fetches the free slots for that day and pushes a
 * BookingScheduleViewModel.
 */
using AppPagesModule;
using Acr.UserDialogs;
using AppCore.Interfaces;
using EventsWS;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Delegates;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EventsApp.Core
{
    public class BookingDateListPageViewModel : ListBaseViewModel
    {
        /// <summary>
        /// Used by Appearing and NavigateTo without a null check, so it has to be assigned before
        /// the page first appears.
        /// </summary>
        public AppBookingModule BookingModule { get; set; }
        string _moduleId;

        DynamicListSource _dynControls;
        public DynamicListSource DynControls
        {
            get { return _dynControls; }
            set { this.RaiseAndSetIfChanged(ref _dynControls, value); }
        }

        bool _showHeader;
        public bool ShowHeader
        {
            get { return _showHeader; }
            set { this.RaiseAndSetIfChanged(ref _showHeader, value); }
        }

        string _selectDateText;
        public string SelectDateText
        {
            get { return _selectDateText; }
            set { this.RaiseAndSetIfChanged(ref _selectDateText, value); }
        }

        IEnumerable<DateTime> _availDates;


        /// <summary>
        /// UpdateDataList appends to this list and never clears it, so the list is correct only
        /// because that method runs once per instance, under the first flag.
        /// </summary>
        List<BaseCellViewModel> dataList = new List<BaseCellViewModel>();

        AppPage _page;
        public BookingDateListPageViewModel(IAppCoreContext context, AppPage page) : base(context)
        {
            _page = page;
            // The payload must hold a moduleId entry; it scopes every booking call this view model
            // makes.
            _moduleId = _page.Payload["moduleId"].ToString();
            SelectDateText = Catalog.GetValue("SelectDate");
            ShowHeader = true;
            Title = Catalog.GetValue("AgendaAndBooking");
        }

        public override void Load()
        {
            base.Load();

        }

        bool first = true;
        public async override Task Appearing()
        {
            await base.Appearing();
            // Only the first appearance fetches and builds the list, so returning from the
            // schedule page keeps the cells already built.
            if (first)
            {
                var dataBooking = await BookingModule.FetchBookingDates(_moduleId);
                _availDates = dataBooking;
                using (UserDialogs.Instance.Loading(String.Empty))
                {
                    UpdateDataList(_availDates);
                }
                // The flag is cleared only after the fetch and build succeed, so an exception
                // leaves it true and the next appearance tries again.
                first = false;
            }
        }

        private IEnumerable<DateTime> CreateDateListFromDateBooking(IEnumerable<DateBooking> dataBooking)
        {
            var answer = new List<DateTime>();
            foreach (var date in dataBooking)
            {
                answer.Add(date.Date);
            }
            return answer;
        }

        private void UpdateDataList(IEnumerable<DateTime> dataBooking)
        {
            var datiBooking = CreateCellListFromEvents(dataBooking);

            foreach (var cellObject in datiBooking)
            {
                // Each cell is serialized to a JToken and turned into a cell view model by the
                // base class.
                dataList.Add(base.ConvertCellToVM(JToken.FromObject(cellObject)));
            }
            DynControls = new DynamicListSource(dataList);
        }

        private IEnumerable<ListCellObject> CreateCellListFromEvents(IEnumerable<DateTime> dateGroupList)
        {
            var answer = new List<ListCellObject>();
            int ordine = 0;

            foreach (var date in dateGroupList)
            {

                // The title uses the en-US long date pattern whatever the device culture. routeTo
                // uses the round-trip "O" format so DateTime.Parse in NavigateTo gets back the
                // same value. ordine numbers the cells 0, 1, 2 in the order the dates arrive.
                answer.Add(new ListCellObject
                {
                    title = date.ToString("D", new CultureInfo("en-US").DateTimeFormat),
                    cellType = "text",
                    payload = new TextCellPayload
                    {
                        textColor = "textColor",
                        showArrow = false
                    },
                    ordine = ordine++,
                    routeTo = date.ToString("O"),
                    backgroundColor = "backgroundColor"
                });
            }

            return answer;
        }

        protected async override Task NavigateTo(string route, string buttonId, string overrideChannel = null, string buttonTitle = "")
        {
            // An empty route means the tapped cell has no target, and nothing happens.
            if (!String.IsNullOrEmpty(route))
            {
                using var load = UserDialogs.Instance.Loading(String.Empty);

                BaseViewModel vm = null;
                // The route is the round-trip string built in CreateCellListFromEvents.
                var date = DateTime.Parse(route);
                var availSlots = await BookingModule.FetchBookingSlots(_moduleId, date);
                vm = Build.ViewModel(() => new BookingScheduleViewModel(Context, _page, date, availSlots));
                if (vm != null)
                {
                    // The loading overlay is dismissed before the push so it does not cover the
                    // next page. The using declaration disposes it again when the scope ends.
                    load.Dispose();
                    await Navigator.PushAsync(vm, true);
                }
                else
                {
                    await Task.Delay(2000);
                }
            };
        }
    }
}
