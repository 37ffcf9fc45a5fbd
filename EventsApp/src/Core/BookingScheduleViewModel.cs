/*
 * Builds a single day's room booking schedule. The constructor reads the module id and room list
 * from the page payload and gives each room an empty appointment list keyed by its CorrelationId.
 * Each time the page appears, availabilities trim the room list and set each room's opening hours.
 * The user's bookings from the module are then spread into the per-room lists, and the selected
 * room's list is loaded into SelectedRoomAppointments for display. AddEditAppointment turns a
 * tapped time into slot ids and opens the edit page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using AppCore.Interfaces;
using AppPagesModule;
using Nostromo.Annotations;
using Nostromo.Navigation;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using MvvmHelpers;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Acr.UserDialogs;
using EventsWS;
using Xamarin.Forms;
using Plugin.Connectivity;

namespace EventsApp.Core
{
    public class BookingScheduleViewModel : BaseViewModel
    {
        private string _moduleId;
        private AppPagesModule.AppPage _page;
        public AppBookingModule BookingModule { get; set; }
        public ICalendarService CalendarS { get; set; }
        private DateTime _date;
        public DateTime Date
        {
            get { return _date; }
            set { this.RaiseAndSetIfChanged(ref _date, value); }
        }
        private SARoom _selectedRoom;
        public SARoom SelectedRoom
        {
            get { return _selectedRoom; }
            set
            {
                // The lookup runs before the field is set and needs a non-null room whose
                // CorrelationId is a key in _appointmentsRoom; the collection is built from the
                // list as it is now, which is why Appearing rebuilds it after loading bookings.
                SelectedRoomAppointments = new ExtraObservableCollection<Appointment>(_appointmentsRoom[value.CorrelationId]);
                this.RaiseAndSetIfChanged(ref _selectedRoom, value);
            }
        }

        /// <summary>
        /// Maps a room CorrelationId to that room's appointments; keys are added for every payload
        /// room and stay even when a room is dropped from Rooms.
        /// </summary>
        private Dictionary<string, List<Appointment>> _appointmentsRoom = new Dictionary<string, List<Appointment>>();

        private ObservableCollection<SARoom> _rooms;
        public ObservableCollection<SARoom> Rooms
        {
            get { return _rooms; }
            set { this.RaiseAndSetIfChanged(ref _rooms, value); }
        }

        private ExtraObservableCollection<Appointment> _selectedRoomAppointments = new ExtraObservableCollection<Appointment>();
        public ExtraObservableCollection<Appointment> SelectedRoomAppointments
        {
            get { return _selectedRoomAppointments; }
            set { this.RaiseAndSetIfChanged(ref _selectedRoomAppointments, value); }
        }

        /// <summary>
        /// Lets Appearing pick the first room only on the first appearance, so a room the user
        /// chose is kept on later returns.
        /// </summary>
        bool first = true;

        public BookingScheduleViewModel(IAppCoreContext context, AppPage page, DateTime date, Dictionary<string, string> availSlots) : base(context)
        {
            _page = page;
            Date = date;

            _moduleId = (_page.Payload["moduleId"]).ToString();
            Rooms = new ObservableCollection<SARoom>(getRooms(page.Payload["rooms"]?.Value<JArray>()));
            foreach (SARoom r in Rooms)
            {
                _appointmentsRoom.Add(r.CorrelationId, new List<Appointment>());
            }

            // Formatted with en-US names so the weekday and month read in English whatever the
            // device culture.
            Title = date.ToString("dddd, MMMM dd", new CultureInfo("en-US").DateTimeFormat);
        }

        public async override Task Appearing()
        {
            using (UserDialogs.Instance.Loading())
            {
                var availabilities = await BookingModule.GetAvailability(_moduleId, Pages.AppPages.CurrentChannel);
                // Runs before the first-room selection because it removes rooms with no slots that
                // day; Rooms.First() throws if none remain.
                HandleAvailabilities(availabilities);

                if (first)
                {
                    SelectedRoom = Rooms.First();
                    first = false;
                }

                var appointments = await BookingModule.FetchMyBookingRooms(_moduleId);
                // Fills lists that HandleAvailabilities has just emptied, so bookings are not
                // added twice across appearances.
                HandleAppointments(appointments);

                // Rebuilt here because the selected room's collection was created before the
                // bookings were added.
                SelectedRoomAppointments = new ExtraObservableCollection<Appointment>(_appointmentsRoom[SelectedRoom.CorrelationId]);

                await base.Appearing();
            }
        }

        private void HandleAvailabilities(IEnumerable<DateBooking> availabilities)
        {
            // First throws when no availability entry has the same calendar date as Date. Slots
            // are ordered by the numeric value of their start id, so 950 sorts after 900 and
            // before 1000.
            var slots = availabilities.First(a => a.Date.Date.Equals(_date.Date)).Slots.OrderBy(s => int.Parse(s.SlotTime.StartTime.ID));

            // Walks backwards so removing a room does not shift the indexes still to be visited.
            for (var i = Rooms.Count() - 1; i >= 0; i--)
            {
                var room = Rooms.ElementAt(i);
                var firstSlot = slots.FirstOrDefault(s => s.Rooms.Where(rb => rb.Room.CorrelationId.Equals(room.CorrelationId)).Count() > 0);
                if (firstSlot != null)
                {
                    // Ids encode hours in hundredths: a start id of 950 gives StartHour 9.5, a
                    // half-past-nine opening.
                    room.StartHour = double.Parse(firstSlot.SlotTime.StartTime.ID) / 100;

                    // The last slot that offers this room supplies the closing hour from its end
                    // id.
                    var lastSlot = slots.Last(s => s.Rooms.Where(rb => rb.Room.CorrelationId.Equals(room.CorrelationId)).Count() > 0);

                    room.EndHour = double.Parse(lastSlot.SlotTime.EndTime.ID) / 100;
                    _appointmentsRoom[room.CorrelationId] = new List<Appointment>();  //Reset Appointments
                }
                else
                {
                    Rooms.Remove(room);
                }
            }
        }
        private void HandleAppointments(IEnumerable<BookingRoom> appointments)
        {
            foreach (var a in appointments)
            {
                // Only the hour and minute of these texts are used; the day comes from the
                // booking's Date and seconds are set to zero.
                var startTime = DateTime.Parse(a.From.Text);
                var endTime = DateTime.Parse(a.To.Text);

                // Bookings whose room id has no entry here are skipped.
                if (_appointmentsRoom.ContainsKey(a.IdRoom))
                {
                    var appoint = _appointmentsRoom[a.IdRoom];
                    appoint.Add(new Appointment
                    {
                        From = new DateTime(a.Date.Year, a.Date.Month, a.Date.Day, startTime.Hour, startTime.Minute, 0),
                        To = new DateTime(a.Date.Year, a.Date.Month, a.Date.Day, endTime.Hour, endTime.Minute, 0),
                        Subject = a.UserName,
                        UserCid = a.UserId,
                        IsMyAppointment = a.UserId == Context.UserIdentity.UserIdentifier,
                        BookingId = a.ID,
                        RoomId = a.IdRoom,
                        FromId = a.From.ID
                    });
                }
            }
        }
        private IEnumerable<SARoom> getRooms(JArray rooms)
        {
            List<SARoom> res = new List<SARoom>();
            foreach (var rn in rooms)
            {
                // The ShowInfoCommand lambda captures this room instance, so each command shows
                // its own room's info and capacity.
                var room = rn.ToObject<EventsWS.Room>();
                res.Add(new SARoom
                {
                    Capacity = room.Capacity,
                    ChannelDictionary = room.ChannelDictionary,
                    CorrelationId = room.CorrelationId,
                    Info = room.Info,
                    Name = room.Name,
                    TimeZone = room.TimeZone,
                    ShowInfoCommand = ReactiveCommand.CreateFromTask(async () =>
                    {
                        await UserDialogs.Instance.AlertAsync(new AlertConfig
                        {
                            Message = $"{room.Info} \n {Catalog.GetValue("Capacity")} {room.Capacity}",
                            AndroidStyleId = Globals.AndroidAlertDialogStyleId
                        });
                    })
                });
            }

            return res;
        }
        public async Task AddEditAppointment(DateTime startTime, DateTime endTime, bool edit)
        {
            // A new booking always spans 30 minutes from the tapped start; an edit keeps the given
            // end time.
            if (!edit)
                endTime = startTime.AddMinutes(30);

            // The hour string is joined with a two-digit fraction: 9:30 gives "9" + "50", id 950,
            // the same scale as the slot ids read in HandleAvailabilities.
            var sid = int.Parse(startTime.Hour + getMinutesText(startTime.Minute));
            var eid = int.Parse(endTime.Hour + getMinutesText(endTime.Minute));

            DateTimeText startTimeText = new DateTimeText { ID = sid.ToString(), Text = startTime.ToString("HH:mm") };
            DateTimeText endTimeText = new DateTimeText { ID = eid.ToString(), Text = endTime.ToString("HH:mm") };

            await Navigator.PushAsync(Nostromo.Build.ViewModel(() => new BookingEditPageViewModel(Context, _page, Date, startTimeText, endTimeText, SelectedRoom, edit)));
        }
        /// <summary>
        /// Turns a quarter-hour minute into hundredths of an hour: 15 to 25, 30 to 50, 45 to 75;
        /// any other minute, including 0, yields "00".
        /// </summary>
        private string getMinutesText(int minute)
        {
            string value = "00";
            switch (minute)
            {
                case 15:
                    value = "25";
                    break;
                case 30:
                    value = "50";
                    break;
                case 45:
                    value = "75";
                    break;
            }

            return value;
        }
    }
    /// <summary>
    /// Room extended with the opening hours set in HandleAvailabilities and a command that shows
    /// its info in an alert.
    /// </summary>
    public class SARoom : Room
    {
        public double StartHour { get; set; }
        public double EndHour { get; set; }
        public ICommand ShowInfoCommand { get; set; }
    }
    /// <summary>
    /// One booking placed in a room's schedule; IsMyAppointment is true when the booking's user id
    /// equals the signed-in user's identifier.
    /// </summary>
    public class Appointment
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Subject { get; set; }
        public string UserCid { get; set; }
        public bool IsMyAppointment { get; set; }
        public string BookingId { get; set; }
        public string RoomId { get; set; }
        public string FromId { get; set; }
    }
}
