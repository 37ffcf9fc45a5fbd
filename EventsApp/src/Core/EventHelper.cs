/*
 * Turns agenda events into tappable rows, with dates and times formatted in the channel's culture
 * and converted to local time. A row's tap shows an action sheet whose booking button reflects
 * IsBooked at that moment. Booking and unbooking call the agenda module behind a loading dialog
 * and change IsBooked only on success. After a booking, the user may add the event to the device
 * calendar; unbooking removes it from there. Navigation uses the navigator last given to
 * SetNavigator, read when the tap happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.Interfaces;
using EventsWS;
using Nostromo.Interfaces;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// An agenda event row. A tap offers to book it (then to add it to the device calendar) or to
    /// cancel the booking, and to open its route when it has one; the link opens on its own tap.
    /// </summary>
    public class EventCellViewModel : BaseCellViewModel
    {
        public string EventId { get; set; }
        public string DayDate { get; set; }
        public string TimeDate { get; set; }
        public string Place { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public bool HasVideoLink => !string.IsNullOrEmpty(Link);
        public bool HasRoute => !string.IsNullOrEmpty(RouteTo);
        public ICommand TapLinkCommand { get; set; }
        /// <summary>
        /// Set to the same command as ItemCommand, so tapping the arrow and tapping the row behave
        /// alike.
        /// </summary>
        public ICommand TapArrowCommand { get; set; }

        private bool _isBooked;
        public bool IsBooked
        {
            get => _isBooked;
            set => this.RaiseAndSetIfChanged(ref _isBooked, value);
        }
    }

    /// <summary>
    /// Builds agenda event rows and books, unbooks and puts events in the calendar for them.
    /// </summary>
    public class EventHelper
    {
        private readonly IAppCoreContext _context;
        private readonly IAppCatalog _catalog;
        /// <summary>
        /// Read when a command runs, not when a row is built, so rows made before SetNavigator
        /// still use the latest navigator.
        /// </summary>
        private IPageNavigator _navigator;

        public EventHelper(IAppCoreContext context, IAppCatalog catalog)
        {
            _context = context;
            _catalog = catalog;
        }

        /// <summary>
        /// Modules and the calendar service are resolved again on every use.
        /// </summary>
        private NavigationPages Pages => _context.ResolveModule<NavigationPages>();

        private AppAgendaEventsModule.AppAgendaEventsModule Agenda => _context.ResolveModule<AppAgendaEventsModule.AppAgendaEventsModule>();

        private ICalendarService Calendar => Nostromo.Container.Default.Resolve<ICalendarService>();

        public void SetNavigator(IPageNavigator navigator) => _navigator = navigator;

        /// <summary>
        /// "D" gives the long date and "t" the short time of the channel culture; a null booking
        /// list leaves every row unbooked, and empty title or description parts are dropped from
        /// Description.
        /// </summary>
        public EventCellViewModel GetNewFilledEventCell(AgendaEvent ev, IEnumerable<string> booking)
        {
            var culture = Pages.GetCultureInfoForChannel();
            var start = ev.Start.ToLocalTime();
            var cell = new EventCellViewModel
            {
                EventId = ev.CorrelationId,
                Title = ev.Title,
                RouteTo = ev.RouteTo,
                DayDate = start.ToString("D", culture),
                TimeDate = $"{start.ToString("t", culture)} - {ev.End.ToLocalTime().ToString("t", culture)}",
                Place = ev.Place,
                Description = string.Join("\n", new[] { ev.Title, ev.Description }.Where(s => !string.IsNullOrEmpty(s))),
                Link = ev.Link,
                IsBooked = booking?.Contains(ev.CorrelationId) == true
            };
            // Reads cell.Link when tapped, so a later change to Link is followed.
            cell.TapLinkCommand = ReactiveCommand.CreateFromTask(() => Pages.NavigatePage(cell.Link, _navigator));
            cell.TapArrowCommand = cell.ItemCommand = ReactiveCommand.CreateFromTask(() => OnEventTapped(ev, cell));
            return cell;
        }

        private async Task OnEventTapped(AgendaEvent ev, EventCellViewModel cell)
        {
            // Buttons are compared by their text; cancelling returns the cancel label, which
            // matches no branch, and "open" is offered and honoured only when the row has a route.
            var book = _catalog.GetValue(cell.IsBooked ? "CancelBooking" : "BookEvent");
            var open = _catalog.GetValue("OpenEvent");
            var buttons = cell.HasRoute ? new[] { book, open } : new[] { book };

            var choice = await UserDialogs.Instance.ActionSheetAsync(ev.Title, _catalog.GetValue("Cancel"), null, null, buttons);
            if (choice == open && cell.HasRoute)
                await Pages.NavigatePage(cell.RouteTo, _navigator);
            else if (choice == book && cell.IsBooked)
                await Unbook(ev, cell);
            else if (choice == book)
                await Book(ev, cell);
        }

        private async Task Book(AgendaEvent ev, EventCellViewModel cell)
        {
            bool booked;
            using (UserDialogs.Instance.Loading())
                booked = await Agenda.BookEvent(ev.CorrelationId);
            // On failure IsBooked stays false and no calendar prompt appears.
            if (!booked)
            {
                await UserDialogs.Instance.AlertAsync(_catalog.GetValue("CommunicationError"));
                return;
            }
            cell.IsBooked = true;

            if (await UserDialogs.Instance.ConfirmAsync(_catalog.GetValue("RequestAddCalendar")))
            {
                var added = await Calendar.AddToCalendar(new CalendarModel
                {
                    ID = ev.CorrelationId,
                    Title = ev.Title,
                    Description = ev.Description,
                    Location = ev.Place,
                    StartDate = ev.Start.ToUniversalTime(),
                    EndDate = ev.End.ToUniversalTime()
                });
                // A calendar failure only alerts; the booking made above stands.
                if (!added)
                    await UserDialogs.Instance.AlertAsync(_catalog.GetValue("ErrorSavingToCalendar"));
            }
        }

        /// <summary>
        /// Also takes the event out of the calendar (nothing happens there if it was never added).
        /// </summary>
        private async Task Unbook(AgendaEvent ev, EventCellViewModel cell)
        {
            bool unbooked;
            using (UserDialogs.Instance.Loading())
                unbooked = await Agenda.UnbookEvent(ev.CorrelationId);
            if (!unbooked)
            {
                await UserDialogs.Instance.AlertAsync(_catalog.GetValue("CommunicationError"));
                return;
            }
            cell.IsBooked = false;
            // Its result is not checked; the row already shows as unbooked.
            await Calendar.RemoveFromCalendar(ev.CorrelationId);
        }
    }
}
