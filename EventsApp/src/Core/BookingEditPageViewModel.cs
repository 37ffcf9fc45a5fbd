/*
 * Builds and runs the form for creating or editing one room booking on a given date, then saves it
 * to the booking service and, if the user agrees, to the device calendar. On the first Appearing
 * it looks up the user's existing booking that covers the requested slot, then FillControlsPage
 * builds the cell list: room, start and end combos, contact, meeting type, customer, reason and
 * buttons. Choosing a start rebuilds the end combo from the end hours the service allows. Choosing
 * a meeting type shows or hides the customer box. Save, DeleteAppointment and SaveOnCalendar share
 * _start, _end, _booking and meetingSource. They also share the calendar entry id, built as room
 * id, underscore, start slot id, which lets later removals find the entry that was added.
 */
using AppPagesModule;
using AppCore.Interfaces;
using Nostromo;
using Nostromo.Delegates;
using Nostromo.Navigation;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using EventsWS;
using System.Windows.Input;
using ReactiveUI;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;

namespace EventsApp.Core
{
    public class BookingEditPageViewModel : BaseViewModel
    {
        DynamicListSource _dynControls;
        public DynamicListSource DynControls
        {
            get { return _dynControls; }
            set { this.RaiseAndSetIfChanged(ref _dynControls, value); }
        }

        public AppBookingModule BookingModule { get; set; }
        public IJsonSerializer JsonSerializer { get; set; }
        public ICommand SaveCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand DeleteCommand { get; set; }
        public ICalendarService CalendarS { get; set; }

        /// <summary>
        /// Both are created in FillControlsPage and read by Save. _note also marks where the
        /// customer box is inserted in the list.
        /// </summary>
        TextBoxCellViewModel _note;
        TextBoxCellViewModel _customer;

        SARoom _room;
        string _moduleId;
        AppPage _page;
        IAppCoreContext _context;

        DateTime _date;
        DateTimeText _start;
        DateTimeText _end;

        BookingRoom _booking;
        /// <summary>
        /// Maps meeting type keys to display text. SaveOnCalendar uses it to title the calendar
        /// entry, so it must be filled before Save runs.
        /// </summary>
        Dictionary<string, string> meetingSource;

        ComboSelectedViewModel _typeMeetingCombo;
        Dictionary<string, string> _fromSource;


        BookingComboSelectedViewModel _fromCombo;
        BookingComboSelectedViewModel _toCombo;

        /// <summary>
        /// Chooses PUT or POST in Save, Delete or Cancel for the left button, and whether fields
        /// start from _booking.
        /// </summary>
        bool _editMode;

        bool first = true;
        public BookingEditPageViewModel(IAppCoreContext context, AppPage page, DateTime date, DateTimeText start, DateTimeText end, SARoom room, bool editMode) : base(context)
        {
            _date = date;
            _start = start;
            _end = end;
            _page = page;
            _room = room;
            _context = context;
            // The payload must contain moduleId and, for FillMeetingTypeDataSource, a meeting JSON
            // array.
            _moduleId = _page.Payload["moduleId"].ToString();
            _editMode = editMode;

            SaveCommand = ReactiveCommand.CreateFromTask(() => Save());
            DeleteCommand = ReactiveCommand.CreateFromTask(() => DeleteAppointment());

            CancelCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await Navigator.PopAsync();
            });
        }

        public async override Task Appearing()
        {
            await base.Appearing();
            if (first)
            {
                using var load = UserDialogs.Instance.Loading(string.Empty);

                var rooms = await BookingModule.FetchMyBookingRooms(_moduleId);
                var refStart = Convert.ToInt32(_start.ID);
                var refEnd = Convert.ToInt32(_end.ID);

                var refDate = _date.Date.ToShortDateString();
                // Finds the user's booking in this room on the same short date whose From..To
                // range contains the requested start and end slot ids. For example, a booking from
                // slot 10 to 40 matches a request from 10 to 30. When nothing matches, the value
                // is null.
                _booking = rooms.FirstOrDefault(p => p.UserId == Context.UserIdentity.UserIdentifier &&
                                                       p.IdRoom == _room.CorrelationId &&
                                                       p.Date.Date.ToShortDateString() == refDate &&
                                                       refStart >= Convert.ToInt32(p.From.ID) &&
                                                       refEnd <= Convert.ToInt32(p.To.ID));

                var controlsList = await FillControlsPage();
                DynControls = new DynamicListSource(controlsList);

                first = false;
            }

            // The title is set on every appearance, outside the first-time block.
            Title = _editMode ? Catalog.GetValue("Booked") : Catalog.GetValue("NewBooking");
        }

        async Task<List<BaseCellViewModel>> FillControlsPage()
        {
            var controlsList = new List<BaseCellViewModel>();

            BaseCellViewModel cellField = new BookingTextFieldViewModel
            {
                Title = Catalog.GetValue("Room"),
                Text = $"{_room.Name} ({Catalog.GetValue("Capacity")} {_room.Capacity})",
                IsEnabled = false
            };
            controlsList.Add(cellField);

            // Keys are slot ids as numeric strings and values are "HH:mm" texts; the parsing below
            // depends on both forms.
            _fromSource = await FillFromDataSource();
            _fromCombo = new BookingComboSelectedViewModel
            {
                Title = Catalog.GetValue("BookingFrom"),
                Source = new Source(_fromSource),
                CommandOnSelectedItem = ReactiveCommand.Create<int>(OnComboFromSelected)
            };

            if (!_editMode)
            {
                // For a new booking whose requested start is not offered, the code moves to the
                // nearest offered key strictly above it. For example, with a requested start of 30
                // and keys 20, 40 and 50, it picks 40. First throws when no key is larger. The end
                // is rebuilt from the new start: its key is the start key plus 25, and its text is
                // 15 minutes later than the start text.
                if (!_fromSource.Any(slot => slot.Key.Equals(_start.ID)))
                {
                    var notfound = int.Parse(_start.ID);
                    var found = _fromSource.Keys.OrderBy(item => Math.Abs((notfound) - int.Parse(item))).Where(item => int.Parse(item) > notfound).First();
                    _start = new DateTimeText { ID = found, Text = _fromSource[found] };
                    var newKey = int.Parse(found) + 25;
                    _end = new DateTimeText
                    {
                        ID = newKey.ToString(),
                        Text = DateTime.Parse(_start.Text).AddMinutes(15).ToString("HH:mm")
                    };
                }
            }

            // The selection is set after any adjustment so the combo shows the start that was
            // actually used.
            _fromCombo.SetSelectedItem(_start.ID);
            controlsList.Add(_fromCombo);

            var _toSource = await FillToDataSource(_start.ID);
            _toCombo = new BookingComboSelectedViewModel
            {
                Title = Catalog.GetValue("BookingTo"),
                Source = new Source(_toSource)
            };

            // When the computed end is not among the allowed end hours, it is moved back one step:
            // its key decreases by 25 and its text by 15 minutes. There is only one attempt, so
            // the end may still be missing from the list.
            if (!_toSource.Any(slot => slot.Key.Equals(_end.ID)))
            {
                var newKey = int.Parse(_end.ID) - 25;

                _end = new DateTimeText
                {
                    ID = newKey.ToString(),
                    Text = DateTime.Parse(_end.Text).AddMinutes(-15).ToString("HH:mm")
                };
            }

            _toCombo.SetSelectedItem(_end.ID);
            controlsList.Add(_toCombo);

            cellField = new BookingTextFieldViewModel
            {
                Title = Catalog.GetValue("AppContact"),
                Text = _editMode ? _booking.Email : _context.UserIdentity.UserName,
                IsEnabled = false
            };

            controlsList.Add(cellField);

            meetingSource = FillMeetingTypeDataSource();
            _typeMeetingCombo = new BookingComboSelectedViewModel
            {
                Title = Catalog.GetValue("MeetingType"),
                Source = new Source(meetingSource),
                CommandOnSelectedItem = ReactiveCommand.Create<int>(OnCustomerTypeSelect)
            };

            // New bookings default to meeting type key "1". Edits restore the saved type.
            string key = "1";
            if (_editMode)
                key = _booking.TypeMeeting.ToString();

            _typeMeetingCombo.SetSelectedItem(key);
            controlsList.Add(_typeMeetingCombo);

            _customer = new TextBoxCellViewModel
            {
                Title = Catalog.GetValue("Customer"),
                Text = _editMode ? _booking.Customer : "",
                IsEnabled = true,
                Height = 50
            };
            // The customer box is added only when the selected index is 0. OnCustomerTypeSelect
            // applies the same test later.
            if (_typeMeetingCombo.SelectedItem.Equals(0))
                controlsList.Add(_customer);

            _note = new TextBoxCellViewModel
            {
                Title = Catalog.GetValue("BookingReason"),
                Text = _editMode ? _booking.Reason : "",
                IsEnabled = true
            };
            controlsList.Add(_note);

            // In edit mode the left button deletes the booking. Otherwise it only leaves the page.
            var deleteCancel = _editMode ? Catalog.GetValue("Delete") : Catalog.GetValue("Cancel");

            cellField = new TwoActionButtonViewModel()
            {
                RightButtonText = Catalog.GetValue("Save"),
                RightButtonCommand = SaveCommand,
                RightButtonStyle = ButtonStyle.SecondaryColor,

                LeftButtonText = deleteCancel,
                LeftButtonCommand = _editMode ? DeleteCommand : CancelCommand,
                LeftButtonStyle = ButtonStyle.PrimaryInvertedColor,
            };

            controlsList.Add(cellField);
    
            return controlsList;
        }

        private async Task Save()
        {
            // The end is read from the combo at save time because the user may have changed it.
            // _start is kept up to date by OnComboFromSelected.
            var i = _toCombo.SelectedItem;
            var kvp = _toCombo.Source.ElementAt(i);
            _end = new DateTimeText
            {
                ID = kvp.Key,
                Text = kvp.Value
            };

            // A meeting key of 1 requires a customer. In that case the save stops at an alert and
            // the page stays open.
            var typeMeeting = Convert.ToInt32(_typeMeetingCombo.SelectedKey);
            if (typeMeeting.Equals(1) && (string.IsNullOrEmpty(_customer.Text)))
            {
                UserDialogs.Instance.Alert(Catalog.GetValue("CustomerEmptyError"));
            }
            else
            {
                // New bookings get an empty ID. Edits carry the existing booking's ID so the PUT
                // targets it.
                var bookroom = new BookingRoom()
                {
                    Date = _date,
                    From = _start,
                    To = _end,
                    TypeMeeting = Convert.ToInt32(_typeMeetingCombo.SelectedKey),
                    Customer = typeMeeting.Equals(1) ? _customer.Text : "",
                    Reason = _note.Text,
                    IdRoom = _room.CorrelationId,
                    ID = _editMode ? _booking.ID : string.Empty
                };

                RestResponse response;
                using (UserDialogs.Instance.Loading())
                {
                    if (_editMode)
                        response = await BookingModule.PutRoomBooking(_moduleId, bookroom);
                    else
                        response = await BookingModule.PostRoomBooking(_moduleId, bookroom);
                }

                if (response.Success)
                {

                    if (_editMode)
                    {
                        var confirm1 = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig() { Message = Catalog.GetValue("RequestUpdateCalendar") });
                        if (confirm1)
                        {
                            // The old calendar entry is found through the previous booking's
                            // start, because the start may have changed, and is then replaced with
                            // the new one.
                            var ID = _booking.IdRoom + "_" + _booking.From.ID;
                            await CalendarS.RemoveFromCalendar(ID);
                            await SaveOnCalendar(bookroom);

                        }
                    } else
                    { 
                        var confirm1 = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig() { Message = Catalog.GetValue("RequestAddCalendar") });
                        if (confirm1)
                        {
                            await SaveOnCalendar(bookroom);
                        }
                    }


                    // Leaves the page only after a successful save. On a failure the form stays
                    // open with the user's input.
                    await Navigator.BackAsync(new NavigationSettings
                    {
                        UsePlatformAnimation = true,
                        PopToRoot = false
                    });
                }
                else
                    UserDialogs.Instance.Alert(Catalog.GetValue("CommunicationError"));
            }
        }

        private async Task SaveOnCalendar(BookingRoom books)
        {
            var result = false;
            // Must match the id format used in Save and DeleteAppointment for removal to work. The
            // title comes from meetingSource, so an unknown type key throws here.
            var ID = books.IdRoom + "_" + books.From.ID;
            var Title = meetingSource[books.TypeMeeting.ToString()];
            var StartDateTime = ConvertDateAndTimeToDateTime(books.Date.Date, books.From, _room.TimeZone);
            var EndDateTime = ConvertDateAndTimeToDateTime(books.Date.Date, books.To, _room.TimeZone);

            CalendarModel book = new CalendarModel()
            {
                ID = ID,
                Title = Title,
                Description = books.Reason,
                StartDate = StartDateTime,
                EndDate = EndDateTime,
                Location = _room.Name
            };

            result = await CalendarS.AddToCalendar(book);
 
        }


        /// <summary>
        /// Takes "HH:mm" text and subtracts gmt from the hours to get a UTC time. For example,
        /// "09:30" with gmt 2 becomes 07:30 UTC on the same date. A part that does not parse counts
        /// as 0.
        /// </summary>
        private DateTime ConvertDateAndTimeToDateTime(DateTime date, DateTimeText time, int gmt=0)
        {
            var hours = 0;
            var min = 0;
            var tmp = time.Text.Split(':');
            int.TryParse(tmp[0], out hours);
            int.TryParse(tmp[1], out min);

            hours -= gmt;

            var cdate = new DateTime(date.Year, date.Month, date.Day, hours, min, 0, DateTimeKind.Utc);

            return cdate;
        }

        private void OnComboFromSelected(int id)
        {
            var kvp = _fromSource.ElementAt(id);
            _start = new DateTimeText { ID = kvp.Key, Text = kvp.Value };

            string fromKey = kvp.Key;
            // Blocks until the allowed end hours for the new start arrive.
            var toSource = Task.Run(() => FillToDataSource(fromKey)).Result;
            // The end combo is replaced at the same position in the visible list, so it stays
            // between start and contact. _toCombo is reassigned so Save reads the new instance.
            var _toCombo_index = DynControls.ListVMVisualizzati.IndexOf(_toCombo);
            DynControls.ListVMVisualizzati.Remove(_toCombo);
            _toCombo = new BookingComboSelectedViewModel
            {
                Title = Catalog.GetValue("BookingTo"),
                Source = new Source(toSource)
            };
            // The first allowed end is preselected. First throws if the service returns no end
            // hours.
            _toCombo.SetSelectedItem(toSource.First().Key);
            DynControls.ListVMVisualizzati.Insert(_toCombo_index, _toCombo);
        }

        private async Task<Dictionary<string, string>> FillFromDataSource()
        {
            // In edit mode the current booking's ID is passed along with the request.
            var blah = await BookingModule.FetchBookingAllAvailableStartHours(_moduleId, _date, _room.CorrelationId, _editMode ? _booking.ID : string.Empty, TimeSpan.FromMinutes(1));

            return blah;
        }

        private async Task<Dictionary<string, string>> FillToDataSource(string startId)
        {
            var blah = await BookingModule.FetchBookingAvailableEndHours(_moduleId, _date, _room.CorrelationId, startId, _editMode ? _booking.ID : string.Empty, TimeSpan.FromMinutes(1));

            return blah;
        }


        private void OnCustomerTypeSelect(int pickerElementposition)
        {
            // Index 0 is the position that shows the customer box; it goes just above the reason
            // box. The Contains check stops it being added twice.
            if (pickerElementposition == 0)
            {
                var _PopUp_index = DynControls.ListVMVisualizzati.IndexOf(_note);
                if (!DynControls.ListVMVisualizzati.Contains(_customer))
                    DynControls.ListVMVisualizzati.Insert(_PopUp_index, _customer);
            }
            else
            {
                DynControls.ListVMVisualizzati.Remove(_customer);
            }



        }

        public async Task DeleteAppointment()
        {
            // The ids are captured before the confirm dialog. The calendar id uses the start
            // currently selected in the combo, which matches the saved entry unless the user
            // changed it.
            string bookingId = _booking.ID;
            string roomId = _booking.IdRoom;
            var i = _fromCombo.SelectedItem;
            string bookingFromId = _fromCombo.Source.ElementAt(i).Key;

            var confirm1 = await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig { Message = Catalog.GetValue("Areyousuretodelete") });
            if (confirm1)
            {
                RestResponse response;
                using (UserDialogs.Instance.Loading())
                    response = await BookingModule.DeleteMyBookingRoom(bookingId);
                
                if (response.Success)
                {
                    string ID = roomId + "_" + bookingFromId;
                    var result = await CalendarS.RemoveFromCalendar(ID);

                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("DeleteSuccess"));
                }
                else
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CommunicationError"));
            }
            // The page is left whether the user confirms, declines or the delete fails.
            await Navigator.BackAsync(new NavigationSettings
            {
                UsePlatformAnimation = true,
                PopToRoot = false
            });
        }
        private Dictionary<string, string> FillMeetingTypeDataSource()
        {
            var answer = new Dictionary<string, string>();
            // The payload's meeting entry is a JSON array of objects with ID and Text.
            var meetingJson = _page.Payload["meeting"].ToString();

            var Meetings = JsonSerializer.Deserialize<IEnumerable<Meetings>>(meetingJson);
            foreach (var x in Meetings)
            {
                // An indexer assignment is used, so a duplicate ID keeps the last text instead of
                // throwing.
                answer[x.ID.ToString()] = x.Text;
            }

            return answer;
        }

        private class Meetings
        {
            public int ID { get; set; }
            public string Text { get; set; }
        }

 
    }
}
