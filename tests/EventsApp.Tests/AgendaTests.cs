/*
 * Each test signs in on the screen with AppFixture.Home and, beside it, opens HttpClients as the
 * same or another user to set up bookings and check what the server stored. The screen is driven
 * by text: Tap finds a numbered line by its texts, Go repeats a tap until the next page shows, and
 * Until polls a condition for up to fifteen seconds. Calendar entries are checked in the .ics
 * files found in CalendarService.Folder. Booking times are compared as the server stores them, as
 * ids where an hour counts 100 and minutes are scaled to hundredths of an hour.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using EventsApp.Devices;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>
    /// The agenda (days, events, booking them) and the room booking, on the screen against the
    /// server. The seed's days are offsets from today (UTC); every booking a test makes it deletes.
    /// </summary>
    [Collection("app")]
    public class AgendaTests
    {
        readonly AppFixture app;

        public AgendaTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// The day's text in the en-US long date pattern (weekday, month name, day and year);
        /// offset 0 is today in UTC.
        /// </summary>
        static string Day(int offset) => DateTime.UtcNow.Date.AddDays(offset).ToString("D", new CultureInfo("en-US"));

        /// <summary>The server as the user, outside the app.</summary>
        HttpClient As(string user, string password)
        {
            // Logs in through /auth/ and puts the returned UserToken on every later request as a
            // Bearer header; the caller disposes the client.
            var client = new HttpClient { BaseAddress = new Uri(app.Server.Url) };
            var answer = client.PostAsync("/auth/", Json(new JsonObject { ["username"] = user, ["password"] = password, ["remember"] = false })).Result;
            var token = (string)JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)["UserToken"];
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        static StringContent Json(JsonNode body) => new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        static JsonArray Get(HttpClient client, string url) => JsonNode.Parse(client.GetStringAsync(url).Result).AsArray();

        /// <summary>Books a room of the "rooms" module through the server; returns the booking's id.</summary>
        static string Book(HttpClient client, int day, string room, string from, string to)
        {
            // Turns "HH:mm" into the server's slot id, hours times 100 plus minutes scaled to
            // hundredths: "16:30" gives 1600 + 3000/60 = 1650, "17:00" gives 1700. The hour must
            // have two digits.
            string Id(string t) => (int.Parse(t[..2]) * 100 + int.Parse(t[3..]) * 100 / 60).ToString();
            var booking = new JsonObject
            {
                ["ID"] = "", ["IdRoom"] = room, ["Date"] = DateTime.UtcNow.Date.AddDays(day).ToString("s"),
                ["From"] = new JsonObject { ["ID"] = Id(from), ["Text"] = from }, ["To"] = new JsonObject { ["ID"] = Id(to), ["Text"] = to },
                ["TypeMeeting"] = 2, ["Customer"] = "", ["Reason"] = "Planning"
            };
            var answer = client.PostAsync("/booking/rooms", Json(booking)).Result;
            // A refused booking, such as one on a taken slot, throws here.
            answer.EnsureSuccessStatusCode();
            // The returned ID is what the tests need to delete the booking later.
            return (string)JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)["ID"];
        }

        /// <summary>
        /// The server lists bookings of every user; only those of userId are kept.
        /// </summary>
        static JsonNode[] BookingsOf(HttpClient client, string userId) =>
            Get(client, "/booking/rooms/bookings").Where(b => (string)b["UserId"] == userId).ToArray();

        /// <summary>
        /// Taps the element numbered on a line that has all the texts, once there is one (while a
        /// dialog such as the loading one is up, the page's lines have no numbers).
        /// </summary>
        void Tap(params string[] texts)
        {
            string line = null;
            // Re-renders until a line holds all texts and starts with an element number; a
            // matching line without a number is still covered and is skipped.
            Until(() => (line = Screen.Render().Split('\n').FirstOrDefault(l => texts.All(l.Contains) && Regex.IsMatch(l, @"^\s*\d+\."))) != null);
            Screen.Execute("tap " + Regex.Match(line, @"^\s*(\d+)\.").Groups[1].Value);
        }

        static void Until(Func<bool> done)
        {
            // Checks done before each 100 ms sleep and fails after 15 seconds with the rendered
            // screen in the message, showing where the app stopped.
            for (var until = DateTime.UtcNow.AddSeconds(15); !done(); Thread.Sleep(100))
                Assert.True(DateTime.UtcNow < until, "not reached: " + Screen.Render());
        }

        /// <summary>
        /// Null when no .ics file contains the text, which lets a test assert that an entry was
        /// removed.
        /// </summary>
        static string CalendarEntry(string text) =>
            Directory.GetFiles(CalendarService.Folder, "*.ics").Select(File.ReadAllText).FirstOrDefault(t => t.Contains(text));

        /// <summary>
        /// Taps until the next page shows: a list takes no tap while it is still busy loading its
        /// page, as on a phone.
        /// </summary>
        void Go(string tap, string shown)
        {
            // At most four taps: the filter lets the first three 5-second timeouts retry and the
            // fourth propagate as the failure.
            for (var i = 0; ; i++)
            {
                Tap(tap);
                try
                {
                    app.WaitFor(shown, 5000);
                    return;
                }
                catch (TimeoutException) when (i < 3)
                {
                }
            }
        }

        void OpenBookingDay(int day, string shown)
        {
            app.Home("mario", "mario123");
            // The first page lists bookable days; tapping the chosen day opens its schedule,
            // recognised by the text the caller expects there.
            Go("[row] Room booking", Day(day));
            Go(Day(day), shown);
        }

        void OpenAgendaDay(int day)
        {
            app.Home("mario", "mario123");
            Go("[row] Agenda", Day(day));
            Go(Day(day), "[tap] " + Day(day));
        }

        [Fact]
        public void TheAgendaShowsItsDaysAndADaysEventsWithTheUsersBookings()
        {
            using var mario = As("mario", "mario123");
            // Booked on the server before the app loads the day, so the mark must come from the
            // server's data; finally unbooks it.
            mario.PostAsync("/agenda/book/evt5", Json(new JsonObject())).Result.EnsureSuccessStatusCode();
            try
            {
                app.Home("mario", "mario123");
                Go("[row] Agenda", Day(1));
                // The list of days includes today, not only the day waited for.
                Assert.Contains(Day(0), app.WaitFor(Day(1)));
                Go(Day(1), "[tap] " + Day(1));
                var day = app.WaitFor("Closing and awards");
                Assert.DoesNotContain("Opening keynote", day);
                // The circle mark after a description is how the screen shows the user's booking;
                // the closing event is not booked and must lack it.
                Assert.Contains("Four speakers, questions from the floor. | [[fas-circle]]", day);
                Assert.DoesNotContain("Awards to the best stands. | [[fas-circle]]", day);
            }
            finally
            {
                mario.DeleteAsync("/agenda/book/evt5").Wait();
            }
        }

        [Fact]
        public void BookingAnEventAddsItToTheCalendarAndUnbookingTakesItOut()
        {
            using var mario = As("mario", "mario123");
            OpenAgendaDay(1);
            Tap("[tap]", "Closing and awards");
            Tap("[Book]");
            Tap("[OK]");
            app.WaitFor("Awards to the best stands. | [[fas-circle]]");
            // The server's list of u1's bookings must now hold evt6.
            Assert.Contains("evt6", Get(mario, "/agenda/bookings/u1").Select(e => (string)e));
            // The event starts at 16:00 UTC the next day, written in the .ics as yyyyMMdd, "T",
            // HHmmss and "Z".
            Assert.Contains("DTSTART:" + DateTime.UtcNow.Date.AddDays(1).ToString("yyyyMMdd") + "T160000Z", CalendarEntry("SUMMARY:Closing and awards"));

            Tap("[tap]", "Closing and awards");
            Tap("[Cancel the booking]");
            // Server and screen are polled together, so the calendar is checked only after both
            // show the booking gone.
            Until(() => !Get(mario, "/agenda/bookings/u1").Any(e => (string)e == "evt6") && !Screen.Render().Contains("Awards to the best stands. | [[fas-circle]]"));
            Assert.Null(CalendarEntry("SUMMARY:Closing and awards"));
        }

        [Fact]
        public void TheBookingDatesAndADaysRoomScheduleComeFromTheServer()
        {
            app.Home("mario", "mario123");
            Go("[row] Room booking", Day(4));
            Assert.Contains(Day(0), app.WaitFor(Day(4)));
            // Day 1 opens on room A, where the seed has Anna's 10:00-11:00 booking.
            Go(Day(1), "10:00-11:00 | Anna Bianchi");
            var roomA = app.WaitFor("10:00-11:00 | Anna Bianchi");
            // Half-hour slots run from 09:00 to 17:30, and room B's booking by Luca Verdi is not
            // shown here.
            Assert.Contains("[tap] 09:00", roomA);
            Assert.Contains("[tap] 17:30", roomA);
            Assert.DoesNotContain("18:00", roomA);
            Assert.DoesNotContain("Luca Verdi", roomA);
            Tap("[row] Room B");
            Assert.DoesNotContain("Anna Bianchi", app.WaitFor("14:00-15:30 | Luca Verdi"));
        }

        [Fact]
        public void ANewBookingLasts30MinutesAndGoesToTheCalendarWhenAsked()
        {
            using var mario = As("mario", "mario123");
            try
            {
                OpenBookingDay(3, "[tap] 15:00");
                Tap("[tap] 15:00");
                var page = app.WaitFor("== New booking ==");
                // A new booking starts at the tapped slot and ends 30 minutes later.
                Assert.Contains("[picker] 15:00", page);
                Assert.Contains("[picker] 15:30", page);
                app.Type("[row] Customer", "Globex");
                Tap("[button] Save");
                app.WaitFor("Add it to your calendar?");
                Tap("[OK]");
                app.WaitFor("15:00-15:30 | Mario Rossi");
                var booking = Assert.Single(BookingsOf(mario, "u1"));
                // "1500" and "1550" are 15:00 and 15:30 in the encoding Book uses.
                Assert.Equal("1500", (string)booking["From"]["ID"]);
                Assert.Equal("1550", (string)booking["To"]["ID"]);
                Assert.Equal("Globex", (string)booking["Customer"]);
                // Room A is in UTC+1: 15:00 there is 14:00 UTC.
                Assert.Contains("DTSTART:" + DateTime.UtcNow.Date.AddDays(3).ToString("yyyyMMdd") + "T140000Z", CalendarEntry("SUMMARY:Customer meeting"));
            }
            finally
            {
                // Removes every booking of u1, whatever the screen saved, so later tests find the
                // day free.
                foreach (var b in BookingsOf(mario, "u1"))
                    mario.DeleteAsync("/booking/" + (string)b["ID"]).Wait();
            }
        }

        [Fact]
        public void OnesOwnBookingIsEditedAndDeleted()
        {
            using var mario = As("mario", "mario123");
            // Created on the server so the screen has an own booking to open; the id is kept for
            // the cleanup.
            var id = Book(mario, 2, "room1", "16:00", "16:30");
            try
            {
                OpenBookingDay(2, "16:00-16:30 | Mario Rossi");
                Tap("16:00-16:30 | Mario Rossi");
                app.WaitFor("== Booked ==");
                // Typing 17:00 into the end picker makes the booking an hour long.
                Screen.Execute($"type {app.Number("[picker] 16:30")} 17:00");
                Tap("[button] Save");
                app.WaitFor("Update it in your calendar?");
                Tap("[OK]");
                Tap("16:00-17:00 | Mario Rossi");
                Assert.Equal("1700", (string)Assert.Single(BookingsOf(mario, "u1"))["To"]["ID"]);
                // 17:00 in room A, at UTC+1, is 16:00 UTC.
                Assert.Contains("DTEND:" + DateTime.UtcNow.Date.AddDays(2).ToString("yyyyMMdd") + "T160000Z", CalendarEntry("SUMMARY:Internal meeting"));

                Tap("[button] Delete");
                Tap("[OK]");
                app.WaitFor("Deleted");
                Tap("[OK]");
                // The newline ends the match at the time, so it holds only once the 16:00 slot
                // shows with no booking after it.
                app.WaitFor("[tap] 16:00\n");
                Assert.Empty(BookingsOf(mario, "u1"));
                Assert.Null(CalendarEntry("SUMMARY:Internal meeting"));
            }
            finally
            {
                // Covers a failure before the screen's delete ran.
                mario.DeleteAsync("/booking/" + id).Wait();
            }
        }

        [Fact]
        public void TheStartAndEndChoicesLeaveOutTakenSlots()
        {
            OpenBookingDay(1, "10:00-11:00 | Anna Bianchi");
            Tap("[tap] 09:00");
            Tap("[picker] 09:00");
            // Start choices skip 10:00 and 10:30, inside Anna's booking, and continue at 11:00.
            var starts = app.WaitFor("[11:00]");
            Assert.Contains("[09:30]", starts);
            Assert.DoesNotContain("[10:00]", starts);
            Assert.DoesNotContain("[10:30]", starts);
            Tap("[09:00]");
            // With the start at 09:00, the end picker offers ends only up to 10:00, where Anna's
            // booking begins.
            Tap("[picker] 09:30");
            var ends = app.WaitFor("[10:00]");
            Assert.DoesNotContain("[10:30]", ends);
            Tap("[10:00]");
        }

        [Fact]
        public void ASlotTakenMeanwhileIsRefusedByTheServerAndShown()
        {
            using var mario = As("mario", "mario123");
            using var anna = As("anna", "anna123");
            string id = null;
            try
            {
                OpenBookingDay(2, "[tap] 11:00");
                Tap("[tap] 11:00");
                app.WaitFor("== New booking ==");
                // Anna takes the same slot through the server while the form is open, so the app's
                // slot list is out of date.
                id = Book(anna, 2, "room1", "11:00", "11:30");
                app.Type("[row] Customer", "Globex");
                Tap("[button] Save");
                // The server refuses the save, and the app shows it as a communication error.
                app.WaitFor("Communication error");
                Tap("[OK]");
                Assert.Empty(BookingsOf(mario, "u1"));
            }
            finally
            {
                // id stays null if Anna's booking threw, leaving nothing to delete.
                if (id != null)
                    anna.DeleteAsync("/booking/" + id).Wait();
            }
        }
    }
}
