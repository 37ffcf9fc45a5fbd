/*
 * Collects a tag and a date range, then opens a contact's gallery filtered by them. The end date
 * (ASelectedDate) starts at today and cannot go past today. The start date (DaSelectedDate) is
 * optional and starts as null. Reactive pipelines keep each date's picker limits and display label
 * in step with the other date. SearchCommand turns the values into a request that spans whole days
 * and opens the gallery page, but only when connectivity is not NoAvailable.
 */
using System;
using Acr.UserDialogs;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using static Xam.Reactive.Concurrency.XamarinDispatcherScheduler;
using AppCore.Interfaces;
using System.Windows.Input;
using EventsApp.Core.Models;
using Nostromo;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Resources;

namespace EventsApp.Core
{
    public class LeadGalleryFiltersPageViewModel : BaseViewModel
    {
        public ILocalMachineAppModule LocalMachine { get; set; }

        String _searchTag;
        public ICommand SearchCommand { get; set; }
        public String SearchTag
        {
            get => _searchTag;
            set => this.RaiseAndSetIfChanged(ref _searchTag, value);
        }

        /// <summary>
        /// End date
        /// </summary>
        DateTime _aSelectedDate;
        public DateTime ASelectedDate
        {
            get => _aSelectedDate;
            set => this.RaiseAndSetIfChanged(ref _aSelectedDate, value);
        }

        /// <summary>
        /// Start Date
        /// </summary>
        DateTime? _daSelectedDate;
        public DateTime? DaSelectedDate
        {
            get => _daSelectedDate;
            set => this.RaiseAndSetIfChanged(ref _daSelectedDate, value);
        }
        DateTime _aMaximumDate;
        public DateTime AMaximumDate
        {
            get => _aMaximumDate;
            set => this.RaiseAndSetIfChanged(ref _aMaximumDate, value);
        }

        ObservableAsPropertyHelper<DateTime> _daMaximumDate;
        public DateTime DaMaximumDate => _daMaximumDate.Value;
        ObservableAsPropertyHelper<String> _selectedDateDaString;
        ObservableAsPropertyHelper<DateTime> _aMinimumDate;
        public DateTime AMinimumDate => _aMinimumDate.Value;
        public String SelectedDateDaString => _selectedDateDaString.Value;

        ObservableAsPropertyHelper<String> _selectedDateAString;
        public String SelectedDateAString => _selectedDateAString.Value;

        private string _contactId;

        public LeadGalleryFiltersPageViewModel(IAppCoreContext context, string contactId) : base(context)
        {
            _contactId = contactId;
            // The end date both defaults to today and is capped at today.
            AMaximumDate = DateTime.Today;
            ASelectedDate = DateTime.Today;
            // A null start date means no lower bound on the search, and its label shows a
            // placeholder.
            DaSelectedDate = null;
            Title = Catalog.GetValue("TitleFilterGalleryPage");
            // The start date's maximum follows the end date, but only while a start date is set.
            // StartWith seeds the start stream with the end date, so a first value gets through
            // the filter even though the start is still null.
            _daMaximumDate =
              Observable.CombineLatest(this.WhenAnyValue(vm => vm.ASelectedDate), this.WhenAnyValue(x => x.DaSelectedDate).StartWith(ASelectedDate), (a, da) => new { a, da })
              .Where(d => d.da.HasValue)
              .Select(d => d.a)
              .ToProperty(this, vm => vm.DaMaximumDate, scheduler: Current);

            // The end date's minimum follows the start date. Nulls are skipped, so clearing the
            // start date keeps the last minimum. Until a start date is first picked, the minimum
            // is default(DateTime).
            _aMinimumDate =
                this.WhenAnyValue(vm => vm.DaSelectedDate)
              .Where(dt => dt != null)
              .Select(dt => dt.Value)
              .ToProperty(this, vm => vm.AMinimumDate, scheduler: Current);

            // Formats the start date with the date format for the current catalog language, or
            // shows the EmptySelectDateDaString text when it is null.
            _selectedDateDaString =
            this.WhenAnyValue(vm => vm.DaSelectedDate)
            .Select(dt => dt.HasValue ? dt.Value.ToString(TimeToString.GetDateFormatFromLanguage(Catalog.GetLanguage())) : Catalog.GetValue("EmptySelectDateDaString"))
            .ToProperty(this, vm => vm.SelectedDateDaString, scheduler: Current);

            // The end date always has a value, so this label is always a formatted date.
            _selectedDateAString = this.WhenAnyValue(vm => vm.ASelectedDate)
            .Select(dt => dt.ToString(TimeToString.GetDateFormatFromLanguage(Catalog.GetLanguage())))
            .ToProperty(this, vm => vm.SelectedDateAString, scheduler: Current);


            SearchCommand = ReactiveCommand.CreateFromTask(() => SearchGallery());
        }

        /// <summary>
        /// Widens the dates to whole days. The To time is 23:59 of the end date and the From time
        /// is midnight of the start date, so an end date picked at any hour still includes that
        /// entire day.
        /// </summary>
        private async Task SearchGallery()
        {
            var search = new SearchGalleryRequest
            {
                Tag = SearchTag,
                To = Timestamp.FromDateTime(ASelectedDate.Date.AddHours(23).AddMinutes(59))
            };
            if (DaSelectedDate.HasValue)
            {
                search.From = Timestamp.FromDateTime(DaSelectedDate.Value.Date.AddHours(0).AddMinutes(0));
            }

            // Only ConnectivityStatus.NoAvailable blocks the search; every other status goes
            // ahead.
            var check = await LocalMachine.CheckConnectivity();
            if (check != ConnectivityStatus.NoAvailable)
                await Navigator.PushAsync(Build.ViewModel(() => new LeadGalleryPageViewModel(Context, null, _contactId, false, search)), true);
            else
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckConnection"), null, null);
        }
    }
}
