// Stand-in for Droid/CalendarService.cs (an entry in the phone's calendar, with a 30-minute
// reminder): the entry is an .ics file in the app's data folder, shown on the text screen; the
// model id to entry id list is kept in the cache context as on Android.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EventsApp.Core;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class CalendarService : ICalendarService
    {
        private List<CalendarioData> listEventoCalendario;
        Caching.ICacheModule _cache;
        private Caching.ICacheModule CacheM => _cache ?? (_cache = App.MainContext.ResolveModule<Caching.ICacheModule>());

        public CalendarService()
        {
            listEventoCalendario = CacheM.Context.GetItem("calendarEvent") as List<CalendarioData> ?? new List<CalendarioData>();
        }

        /// <summary>The folder standing for the phone's calendar.</summary>
        public static string Folder => Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "calendar")).FullName;

        public async Task<bool> AddToCalendar(CalendarModel evento)
        {
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar) != PermissionStatus.Granted)
                await CrossPermissions.Current.RequestPermissionsAsync(Permission.Calendar);

            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Calendar) != PermissionStatus.Granted)
                return false;

            var eventID = Guid.NewGuid().ToString("N");
            var lines = new[]
            {
                "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//EventsApp//Devices//EN", "BEGIN:VEVENT",
                $"UID:{eventID}",
                $"DTSTAMP:{Utc(DateTime.Now)}",
                $"DTSTART:{Utc(evento.StartDate)}",
                $"DTEND:{Utc(evento.EndDate)}",
                $"SUMMARY:{Text(evento.Title)}",
                $"LOCATION:{Text(evento.Location)}",
                $"DESCRIPTION:{Text(evento.Description)}",
                "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER:-PT30M", $"DESCRIPTION:{Text(evento.Title)}", "END:VALARM",
                "END:VEVENT", "END:VCALENDAR"
            };
            var path = Path.Combine(Folder, eventID + ".ics");
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
            Screen.Notice($"Calendar: \"{evento.Title}\" {evento.StartDate:g} - {evento.EndDate:g} added ({path})");

            listEventoCalendario.Add(new CalendarioData
            {
                IDEventoModel = evento.ID,
                IDEventoCalendario = eventID,
            });
            CacheM.Context.SetItem("calendarEvent", listEventoCalendario);
            return true;
        }

        public Task<bool> RemoveFromCalendar(string idEvento)
        {
            var evento = listEventoCalendario.FirstOrDefault(c => c.IDEventoModel == idEvento);
            if (evento == null)
                return Task.FromResult(false);

            var path = Path.Combine(Folder, evento.IDEventoCalendario + ".ics");
            File.Delete(path);
            Screen.Notice($"Calendar: entry removed ({path})");

            listEventoCalendario.Remove(evento);
            CacheM.Context.SetItem("calendarEvent", listEventoCalendario);
            return Task.FromResult(true);
        }

        static string Utc(DateTime time) => time.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        /// <summary>iCalendar text: backslash, semicolon, comma and line breaks escaped.</summary>
        static string Text(string value) => (value ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
    }
}
