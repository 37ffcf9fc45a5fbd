/*
 * Builds the list of cells for one day's agenda events and keeps their booked flags in step with
 * the user's bookings. The constructor takes the day's events and a first set of booked event ids,
 * sets the title from the first event's local start date, and fills Source through
 * ChargeEventList. ChargeEventList reads layout options from the parent page's Payload and puts
 * separators between event cells. On each Appearing, the booking ids are fetched again through
 * AgendaModule and UpdateDispList marks every event cell again, so AgendaModule must be set before
 * the page appears.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EventsWS;
using System.Linq;
using EventsApp.Core.Interfaces;
using ReactiveUI;
using AppCore.Interfaces;
using AppAgendaEventsModule;
using AppPagesModule;
using Newtonsoft.Json.Linq;
using EventsWS.Mappings;
using AppCore;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using AppCore.DeferredAppContentModule;
using Xamarin.Forms;
using AppCore.AppContentModule;
using Newtonsoft.Json;


namespace EventsApp.Core
{
    public class EventsPageViewModel : BaseViewModel
    {
        public AppAgendaEventsModule.AppAgendaEventsModule AgendaModule { get; set; }
        AppPage _parent;
        IEnumerable<String> _booking;
        EventHelper _eventHelper;

		public List<BaseCellViewModel> Source { get; set; }

        public EventsPageViewModel(AppCore.Interfaces.IAppCoreContext context, IEnumerable<AgendaEvent> dayevents, IEnumerable<String> booking, AppPage parent) : base(context)
        {
            _booking = booking;
            _eventHelper = new EventHelper(context, Catalog);
            var culture = Pages.GetCultureInfoForChannel();
            // Title stays null when the day has no events; the "D" format gives the long date
            // pattern of the channel's culture.
            Title = dayevents.FirstOrDefault()?.Start.ToLocalTime().ToString(@"D", culture);
            _parent = parent;
            // ChargeEventList reads _parent and _booking, so both must be assigned before this
            // call.
            Source = ChargeEventList(dayevents);
        }

        public override void Load()
        {
            base.Load();
        }

        public override async Task Appearing()
        {
            await base.Appearing();
            _eventHelper.SetNavigator(Navigator);

            var result = await AgendaModule.FetchBookingEvents(Context.UserIdentity.UserIdentifier);
            _booking = result;

            // Only IsBooked changes on the existing cells; Source itself is not rebuilt.
            UpdateDispList();
        }

        void UpdateDispList()
        {
            foreach (var elem in Source)
            {
                EventCellViewModel item = elem as EventCellViewModel;
                if (item is EventCellViewModel)
                    item.IsBooked = _booking?.Contains(item.EventId) ?? false;
            }
        }

        private List<BaseCellViewModel> ChargeEventList(IEnumerable<AgendaEvent> dayevents)
        {
            int index = 1;
            bool showSeparator = _parent.Payload["showSeparator"]?.Value<bool>() ?? false;
            string backgroundColor = _parent.Payload["backgroundColor"]?.Value<string>() ?? "backgroundColor";
            string separatorBackgroundColor = _parent.Payload["separatorBackgroundColor"]?.Value<string>() ?? "separatorBackgroundColor";
            int paddingH = _parent.Payload["paddingH"]?.Value<int>() ?? 0;
            // The configured height is divided by screen density and never drops below 1, e.g.
            // cellHeight 96 with Density 2 gives 48, while a missing key gives 1.
            float height = Math.Max((_parent.Payload["cellHeight"]?.Value<float>() ?? 0) / Measures.Density, 1);
            var list = new List<BaseCellViewModel>();

            foreach (var elem in dayevents)
            {
                list.Add(_eventHelper.GetNewFilledEventCell(elem, _booking));

                // No separator follows the last event: with three events, separators come after
                // the first and second only. dayevents.Count() is evaluated again on each pass.
                if (showSeparator && index != dayevents.Count())
                {
                    list.Add(new ListSeparatorViewModel()
                    {
                        BackgroundColor = backgroundColor,
                        SeparatorBackgroundColor = separatorBackgroundColor,
                        HorizontalPadding = paddingH,
                        CellHeight = height
                    });
                }
                index++;
            }

            return list;
        }
    }
}
