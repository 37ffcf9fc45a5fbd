/*
 * Adds app events to the device calendar with a 30-minute alert reminder and removes them again.
 * It keeps a list pairing each app event ID with the calendar row ID it created, under the cache
 * key calendarEvent. The constructor loads that list from the cache module, which is resolved
 * lazily. AddToCalendar secures calendar permission, picks the first calendar with at least
 * contributor access, inserts the event and then its reminder, and saves the pairing.
 * RemoveFromCalendar finds the pairing, deletes the calendar row and saves the shortened list.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using Android.Provider;
using AuthenticationApp.Droid;
using Java.Util;
using EventsApp.Droid;
using EventsApp.Core;
using System.Collections.Generic;
using System.Linq;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using AppCore;
using Caching;
using Plugin.CurrentActivity;

namespace EventsApp.Droid
{
    [Nostromo.Dependency]
    public class CalendarService : ICalendarService
    {
        /// <summary>
        /// Loaded from the cache at construction, or started empty, and written back whole after
        /// every add or remove.
        /// </summary>
        private List<CalendarioData> listEventoCalendario;
        Caching.ICacheModule _cache;
        /// <summary>
        /// Resolves the cache module from App.MainContext on first use and reuses it afterwards.
        /// </summary>
        private Caching.ICacheModule CacheM
        {
            get
            {
                if (_cache == null)
                    _cache = App.MainContext.ResolveModule<Caching.ICacheModule>();
                return _cache;
            }
        }

        public CalendarService()
        {
            listEventoCalendario = CacheM.Context.GetItem("calendarEvent") as List<CalendarioData>;

            if (listEventoCalendario == null)
            {
                listEventoCalendario = new List<CalendarioData>();
            }
        }
                

        public async Task<bool> AddToCalendar(CalendarModel evento)
        {
            // Permission is checked, requested if missing, then checked again; only a grant after
            // this lets the insert go ahead, otherwise the result is false.
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);

            if (status != PermissionStatus.Granted)
                await CrossPermissions.Current.RequestPermissionsAsync(Permission.Calendar);

            var status2 = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar);

            if (status2 == PermissionStatus.Granted)
            {

                var taskCompletion = new TaskCompletionSource<bool>();

                try
                {
                    // Create a new event
                    ContentValues eventValues = new ContentValues();

                    // the first calendar the app may write to is used
                    long calendarId = GetWritableCalendarId(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.ContentResolver);
                    // With no calendar of at least contributor access there is nowhere to write,
                    // so false is returned before any insert.
                    if (calendarId < 0)
                        return false;
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.CalendarId, calendarId);
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.Title, evento.Title);
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.EventLocation, evento.Location);
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.Description, evento.Description);
                    // Start and end become epoch milliseconds built from their date parts by
                    // GetDateTimeMS.
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.Dtstart, GetDateTimeMS(evento.StartDate.Year, evento.StartDate.Month, evento.StartDate.Day, evento.StartDate.Hour, evento.StartDate.Minute));
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.Dtend, GetDateTimeMS(evento.EndDate.Year, evento.EndDate.Month, evento.EndDate.Day, evento.EndDate.Hour, evento.EndDate.Minute));
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.EventTimezone, "UTC");
                    eventValues.Put(CalendarContract.Events.InterfaceConsts.EventEndTimezone, "UTC");

                    var calendarEvent = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.ContentResolver.Insert(CalendarContract.Events.ContentUri, eventValues);

                    System.Console.WriteLine("Uri for new event: {0}", calendarEvent);

                    if (calendarEvent == null)
                        return false;

                    // The URI returned by the insert ends with the new event's row ID, which links
                    // the reminder and is kept for later removal.
                    long eventID = Int64.Parse(calendarEvent.LastPathSegment);
                    // many to many table holds alarms
                    ContentValues reminderValues = new ContentValues();
                    // An alert reminder 30 minutes before the event start.
                    reminderValues.Put(CalendarContract.Reminders.InterfaceConsts.Minutes, 30);
                    reminderValues.Put(CalendarContract.Reminders.InterfaceConsts.EventId, eventID);
                    reminderValues.Put(CalendarContract.Reminders.InterfaceConsts.Method, (int)RemindersMethod.Alert);
                    var cr = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.ContentResolver.Insert(CalendarContract.Reminders.ContentUri, reminderValues);


                    System.Console.WriteLine("Uri for new event: {0}", cr);
                    // A long always formats to a non-empty string, so reaching this line sets
                    // true; the source is completed here, so the await below returns at once.
                    taskCompletion.SetResult(!string.IsNullOrEmpty(eventID.ToString()));

                    // The pairing is saved only after both inserts, and it is what lets
                    // RemoveFromCalendar find the calendar row by the app's event ID.
                    listEventoCalendario.Add(new CalendarioData
                    {
                        IDEventoModel = evento.ID,
                        IDEventoCalendario = eventID.ToString(),
                    });
                    
                    CacheM.Context.SetItem("calendarEvent", listEventoCalendario);

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                var res = await taskCompletion.Task;

                return res;
            }
            else
            {
                return false;
            }
        }

        public async Task<bool> RemoveFromCalendar(string idEvento)
        {
            var taskCompletion = new TaskCompletionSource<bool>();

            // Only the first pairing for the ID is used; when none exists nothing is deleted and
            // false is returned.
            var evento = listEventoCalendario.FirstOrDefault(c => c.IDEventoModel == idEvento);

            if (evento != null)
            {
                Android.Net.Uri eventsUri = CalendarContract.Events.ContentUri;
                // Appending the stored row ID to the events URI addresses that single event for
                // Delete.
                Android.Net.Uri eventUri = ContentUris.WithAppendedId(eventsUri, Int64.Parse(evento.IDEventoCalendario));
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.ContentResolver.Delete(eventUri, null, null);

                listEventoCalendario.Remove(evento);
                CacheM.Context.SetItem("calendarEvent", listEventoCalendario);
                taskCompletion.SetResult(true);
            }
            else
            {
                taskCompletion.SetResult(false);
            }

            var res = await taskCompletion.Task;

            return res;

        }
        private long GetWritableCalendarId(ContentResolver resolver)
        {
            string[] projection = { CalendarContract.Calendars.InterfaceConsts.Id };
            // Keeps calendars whose access level is at least contributor and returns the first
            // row's ID, or -1 when there is no row or no cursor.
            string selection = CalendarContract.Calendars.InterfaceConsts.CalendarAccessLevel + " >= ?";
            string[] selectionArgs = { ((int)CalendarAccess.AccessContributor).ToString() };
            using (var cursor = resolver.Query(CalendarContract.Calendars.ContentUri, projection, selection, selectionArgs, null))
            {
                if (cursor != null && cursor.MoveToFirst())
                    return cursor.GetLong(0);
            }
            return -1;
        }

        private long GetDateTimeMS(int yr, int month, int day, int hr, int min)
        {
            // The calendar starts at the current moment in the device's default time zone; seconds
            // and milliseconds are not set, so they keep their values from the moment of the call.
            // For example, month 3, day 15, 14:30 gives March 15 at 14:30 local time in year yr.
            var cal = Calendar.GetInstance(Java.Util.TimeZone.Default);

            cal.Set(CalendarField.DayOfMonth, day);
            cal.Set(CalendarField.HourOfDay, hr);
            cal.Set(CalendarField.Minute, min);
            // Java months count from zero, so the month passes through CalendarMonth.
            cal.Set(CalendarField.Month, CalendarMonth(month));
            cal.Set(CalendarField.Year, yr);

            return cal.TimeInMillis;
        }

        private int CalendarMonth(int month)
        {
            // Maps 1 to 12 onto Java's zero-based month constants, e.g. 3 to Calendar.March, which
            // is 2; any other value becomes January.
            switch (month)
            {
                case 1:
                    return Calendar.January;
                case 2:
                    return Calendar.February;
                case 3:
                    return Calendar.March;
                case 4:
                    return Calendar.April;
                case 5:
                    return Calendar.May;
                case 6:
                    return Calendar.June;
                case 7:
                    return Calendar.July;
                case 8:
                    return Calendar.August;
                case 9:
                    return Calendar.September;
                case 10:
                    return Calendar.October;
                case 11:
                    return Calendar.November;
                case 12:
                    return Calendar.December;
                default:
                    return Calendar.January;
            }
        }
    }
}
