// Stand-in for the events server (README, "Stand-ins"): agenda, room booking, announcements,
// notifications, chat and the admin calls that change pages or send notifications. Seeded from
// data/agenda.json, booking.json, announcements.json and notifications.json (days are offsets from
// today, times are UTC) and kept in memory. Changes reach connected apps through the realtime hub:
// PageUpdated(pageId), Notification(notification), ChatMessage(message).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace EventsServer
{
    public class SlotTime
    {
        public string ID { get; set; }
        public string Text { get; set; }
    }

    public class BookingRoom
    {
        public string ID { get; set; }
        public string IdRoom { get; set; }
        public DateTime Date { get; set; }
        public SlotTime From { get; set; }
        public SlotTime To { get; set; }
        public int TypeMeeting { get; set; }
        public string Customer { get; set; }
        public string Reason { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        [JsonIgnore] public string ModuleId { get; set; }
    }

    public class Notification
    {
        public string NotificationId { get; set; }
        /// <summary>The addressee; null for everyone. Channel null: every channel.</summary>
        public string UserId { get; set; }
        public string Channel { get; set; }
        /// <summary>The group claims (g_…) it is for, one of them enough; null for every group.</summary>
        public string[] Groups { get; set; }
        public string Title { get; set; }
        public string ShortTitle { get; set; }
        public string Section { get; set; }
        public string RouteTo { get; set; }
        public DateTime SentDate { get; set; }
        public HashSet<string> ReadBy { get; set; } = new HashSet<string>();

        public object For(string userId) => new { NotificationId, Title, ShortTitle, Section, RouteTo, SentDate, IsRead = ReadBy.Contains(userId) };
        /// <summary>Whether one holding these claims (a user's, or a device's tags) is in one of its groups; anyone when it names none.</summary>
        public bool ForGroups(string[] held) => Groups?.Any() != true || Groups.Any(held.Contains);
    }

    public class ChatMessage
    {
        public string MessageId { get; set; }
        public string RoomId { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string Text { get; set; }
        public string FileKey { get; set; }
        public DateTime Date { get; set; }
        public int Status { get; set; }
    }

    public partial class Store
    {
        public readonly Dictionary<string, JsonArray> Agenda = new Dictionary<string, JsonArray>();
        public readonly ConcurrentDictionary<(string User, string Event), DateTime> AgendaBookings = new ConcurrentDictionary<(string, string), DateTime>();
        public JsonObject BookingModules, Announcements;
        public readonly ConcurrentDictionary<string, BookingRoom> Bookings = new ConcurrentDictionary<string, BookingRoom>();
        public readonly List<Notification> Notifications = new List<Notification>();
        public readonly ConcurrentDictionary<string, List<ChatMessage>> Chat = new ConcurrentDictionary<string, List<ChatMessage>>();
        /// <summary>When a page was last replaced (start of the server for the seed pages).</summary>
        public readonly ConcurrentDictionary<string, DateTime> PageTimes = new ConcurrentDictionary<string, DateTime>();

        /// <summary>Today (UTC) as a plain day, the origin of the seed's day offsets.</summary>
        public static DateTime Today => DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Unspecified);

        public static int Minutes(string hhmm) => (int)TimeSpan.Parse(hhmm).TotalMinutes;

        /// <summary>Slot IDs are hour×100 plus quarters as 25/50/75: 09:30 is "950".</summary>
        public static SlotTime Slot(int minutes) => new SlotTime { ID = (minutes / 60 * 100 + minutes % 60 * 100 / 60).ToString(), Text = $"{minutes / 60:00}:{minutes % 60:00}" };

        public bool IsStaff(User u) => u.Claims.Contains("g_staff");

        void SeedJobs(string dataDir)
        {
            foreach (var module in Read<JsonObject>(dataDir, "agenda.json"))
                Agenda[module.Key] = new JsonArray(module.Value.AsArray().Select(e =>
                {
                    var day = Today.AddDays((int)e["Day"]);
                    var copy = e.DeepClone().AsObject();
                    copy["Start"] = DateTime.SpecifyKind(day.AddMinutes(Minutes((string)e["From"])), DateTimeKind.Utc);
                    copy["End"] = DateTime.SpecifyKind(day.AddMinutes(Minutes((string)e["To"])), DateTimeKind.Utc);
                    copy.Remove("Day"); copy.Remove("From"); copy.Remove("To");
                    return (JsonNode)copy;
                }).ToArray());
            BookingModules = Read<JsonObject>(dataDir, "booking.json");
            foreach (var module in BookingModules)
                foreach (var b in module.Value["Bookings"]?.AsArray() ?? new JsonArray())
                {
                    var u = Users[(string)b["UserId"]];
                    var id = Guid.NewGuid().ToString("N");
                    Bookings[id] = new BookingRoom { ID = id, ModuleId = module.Key, IdRoom = (string)b["IdRoom"], Date = Today.AddDays((int)b["Day"]),
                        From = Slot(Minutes((string)b["From"])), To = Slot(Minutes((string)b["To"])), TypeMeeting = (int)b["TypeMeeting"],
                        Customer = (string)b["Customer"], Reason = (string)b["Reason"], UserId = u.Id, UserName = $"{u.Name} {u.Surname}".Trim(), Email = u.Email };
                }
            Announcements = Read<JsonObject>(dataDir, "announcements.json");
            foreach (var n in Read<Notification[]>(dataDir, "notifications.json"))
                Notifications.Add(n);
            foreach (var channel in Pages)
                foreach (var page in channel.Value.AsObject())
                    PageTimes[page.Key] = Second(DateTime.UtcNow);
        }
    }

    public static class Jobs
    {
        public record ChatPost(string RoomId, string Text, string FileKey);

        public static void Map(WebApplication app, Store store)
        {
            var hub = app.Services.GetRequiredService<IHubContext<RealtimeHub>>();

            // Agenda
            app.MapGet("/agenda/{moduleId}/events", (string moduleId, HttpContext c) =>
                ServerHost.Caller(store, c) == null ? Results.Unauthorized()
                : store.Agenda.TryGetValue(moduleId, out var events) ? Results.Json(events) : Results.NotFound());
            app.MapGet("/agenda/bookings/{userId}", (string userId, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                if (u.Id != userId) return Results.StatusCode(403);
                return Results.Json(store.AgendaBookings.Keys.Where(k => k.User == userId).Select(k => k.Event).OrderBy(e => e));
            });
            app.MapPost("/agenda/book/{eventId}", (string eventId, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                if (!store.Agenda.Values.Any(a => a.Any(e => (string)e["CorrelationId"] == eventId))) return Results.NotFound();
                store.AgendaBookings[(u.Id, eventId)] = DateTime.UtcNow;
                return Results.Ok();
            });
            app.MapDelete("/agenda/book/{eventId}", (string eventId, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                return store.AgendaBookings.TryRemove((u.Id, eventId), out _) ? Results.Ok() : Results.NotFound();
            });

            // Room booking: every day of the module's window, slots from Open to Close, each with every room.
            app.MapGet("/booking/{moduleId}/availability", (string moduleId, HttpContext c) =>
            {
                if (ServerHost.Caller(store, c) == null) return Results.Unauthorized();
                if (store.BookingModules[moduleId] is not JsonObject m) return Results.NotFound();
                var rooms = m["Rooms"].AsArray().Select(r => new { Room = r });
                return Results.Json(Enumerable.Range(0, (int)m["Days"]).Select(d => new
                {
                    Date = Store.Today.AddDays(d),
                    Slots = SlotStarts(m).Select(s => new { SlotTime = new { StartTime = Store.Slot(s), EndTime = Store.Slot(s + (int)m["SlotMinutes"]) }, Rooms = rooms })
                }));
            });
            app.MapGet("/booking/{moduleId}/bookings", (string moduleId, HttpContext c) =>
                ServerHost.Caller(store, c) == null ? Results.Unauthorized()
                : Results.Json(store.Bookings.Values.Where(b => b.ModuleId == moduleId).OrderBy(b => b.Date).ThenBy(b => int.Parse(b.From.ID))));
            app.MapPost("/booking/{moduleId}", (string moduleId, BookingRoom b, HttpContext c) => SaveBooking(store, c, moduleId, null, b));
            app.MapPut("/booking/{moduleId}/{bookingId}", (string moduleId, string bookingId, BookingRoom b, HttpContext c) => SaveBooking(store, c, moduleId, bookingId, b));
            app.MapDelete("/booking/{bookingId}", (string bookingId, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                lock (store.Bookings)
                {
                    if (!store.Bookings.TryGetValue(bookingId, out var old)) return Results.NotFound();
                    if (old.UserId != u.Id) return Results.StatusCode(403);
                    store.Bookings.TryRemove(bookingId, out _);
                }
                return Results.Ok();
            });

            // Announcements and notifications
            app.MapGet("/announcements/{moduleId}", (string moduleId, string channel, HttpContext c) =>
            {
                if (ServerHost.Caller(store, c) == null) return Results.Unauthorized();
                var list = Account.ForChannel(store.Announcements, channel)?[moduleId] ?? store.Announcements["default"]?[moduleId];
                return list == null ? Results.NotFound() : Results.Json(list);
            });
            app.MapGet("/notifications", (string channel, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                lock (store.Notifications)
                    return Results.Json(NotificationsOf(store, u, channel).OrderByDescending(n => n.SentDate).Select(n => n.For(u.Id)).ToList());
            });
            app.MapPost("/notifications/read", (string channel, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                lock (store.Notifications)
                    foreach (var n in NotificationsOf(store, u, channel))
                        n.ReadBy.Add(u.Id);
                return Results.Ok();
            });

            // Chat rooms: "{userId}_staff", "{groupId}_chat" or the sorted user ids joined by "_".
            app.MapGet("/chat/{moduleId}/{roomId}/messages", (string moduleId, string roomId, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                if (!CanUseRoom(store, u, roomId)) return Results.StatusCode(403);
                var list = store.Chat.GetOrAdd(moduleId + "/" + roomId, _ => new List<ChatMessage>());
                lock (list) return Results.Json(list.ToList());
            });
            app.MapPost("/chat/{moduleId}/{roomId}/messages", async (string moduleId, string roomId, ChatPost p, HttpContext c) =>
            {
                var u = ServerHost.Caller(store, c);
                if (u == null) return Results.Unauthorized();
                if (!CanUseRoom(store, u, roomId)) return Results.StatusCode(403);
                if (string.IsNullOrWhiteSpace(p?.Text) && string.IsNullOrEmpty(p?.FileKey)) return Results.BadRequest(new { errors = new[] { "empty message" } });
                var m = new ChatMessage { MessageId = Guid.NewGuid().ToString("N"), RoomId = roomId, SenderId = u.Id, SenderName = $"{u.Name} {u.Surname}".Trim(),
                    Text = p.Text, FileKey = p.FileKey, Date = DateTime.UtcNow, Status = 0 };
                var list = store.Chat.GetOrAdd(moduleId + "/" + roomId, _ => new List<ChatMessage>());
                lock (list) list.Add(m);
                await hub.Clients.Group("room:" + roomId).SendAsync("ChatMessage", m);
                return Results.Json(m);
            });

            // Admin: staff users or the API key. A replaced page is announced with PageUpdated.
            app.MapPost("/admin/pages/{id}", async (string id, string channel, JsonObject page, HttpContext c) =>
            {
                if (!IsAdmin(store, c)) return Results.StatusCode(403);
                if (page?["PageType"] == null || page["Payload"] is not JsonObject) return Results.BadRequest(new { errors = new[] { "PageType and Payload are needed" } });
                lock (store.Pages)
                {
                    var set = store.Pages[(channel ?? "default").ToLowerInvariant()] as JsonObject;
                    if (set == null) store.Pages[channel.ToLowerInvariant()] = set = new JsonObject();
                    set[id] = page;
                }
                store.PageTimes[id] = Store.Second(DateTime.UtcNow);
                await hub.Clients.All.SendAsync("PageUpdated", id);
                return Results.Ok();
            });
            app.MapPost("/admin/notifications", async (Notification n, HttpContext c) =>
            {
                if (!IsAdmin(store, c)) return Results.StatusCode(403);
                if (string.IsNullOrWhiteSpace(n?.Title)) return Results.BadRequest(new { errors = new[] { "Title is needed" } });
                n.NotificationId = Guid.NewGuid().ToString("N");
                n.SentDate = Store.Second(DateTime.UtcNow);
                n.ReadBy = new HashSet<string>();
                lock (store.Notifications) store.Notifications.Add(n);
                var to = n.UserId == null ? hub.Clients.All : hub.Clients.Group("user_" + n.UserId);
                await to.SendAsync("Notification", n.For(n.UserId));
                Push.Send(store, n);
                return Results.Json(n.For(n.UserId));
            });
        }

        static IEnumerable<int> SlotStarts(JsonNode m)
        {
            int step = (int)m["SlotMinutes"], close = Store.Minutes((string)m["Close"]);
            for (var s = Store.Minutes((string)m["Open"]); s + step <= close; s += step)
                yield return s;
        }

        static IResult SaveBooking(Store store, HttpContext c, string moduleId, string id, BookingRoom b)
        {
            var u = ServerHost.Caller(store, c);
            if (u == null) return Results.Unauthorized();
            if (store.BookingModules[moduleId] is not JsonObject m) return Results.NotFound();
            var starts = SlotStarts(m).Select(s => Store.Slot(s)).ToDictionary(s => s.ID);
            var ends = SlotStarts(m).Select(s => Store.Slot(s + (int)m["SlotMinutes"])).ToDictionary(s => s.ID);
            var day = b == null ? -1 : (b.Date.Date - Store.Today).Days;
            if (b == null || !m["Rooms"].AsArray().Any(r => (string)r["CorrelationId"] == b.IdRoom) || day < 0 || day >= (int)m["Days"]
                || !starts.ContainsKey(b.From?.ID ?? "") || !ends.ContainsKey(b.To?.ID ?? "") || int.Parse(b.From.ID) >= int.Parse(b.To.ID))
                return Results.BadRequest(new { errors = new[] { "room, day or time outside the bookable slots" } });
            lock (store.Bookings)
            {
                BookingRoom old = null;
                if (id != null && (!store.Bookings.TryGetValue(id, out old) || old.ModuleId != moduleId)) return Results.NotFound();
                if (old != null && old.UserId != u.Id) return Results.StatusCode(403);
                var overlap = store.Bookings.Values.Any(x => x.ID != id && x.ModuleId == moduleId && x.IdRoom == b.IdRoom && x.Date.Date == b.Date.Date
                    && int.Parse(x.From.ID) < int.Parse(b.To.ID) && int.Parse(b.From.ID) < int.Parse(x.To.ID));
                if (overlap) return Results.Json(new { errors = new[] { "the room is already booked at that time" } }, statusCode: 409);
                b.ID = id ?? Guid.NewGuid().ToString("N");
                b.ModuleId = moduleId;
                b.Date = DateTime.SpecifyKind(b.Date.Date, DateTimeKind.Unspecified);
                b.From = starts[b.From.ID];
                b.To = ends[b.To.ID];
                b.UserId = u.Id;
                b.UserName = $"{u.Name} {u.Surname}".Trim();
                b.Email = u.Email;
                store.Bookings[b.ID] = b;
            }
            return Results.Json(b);
        }

        static IEnumerable<Notification> NotificationsOf(Store store, User u, string channel) =>
            store.Notifications.Where(n => (n.UserId == null || n.UserId == u.Id) && (n.Channel == null || string.Equals(n.Channel, channel, StringComparison.OrdinalIgnoreCase))
                && n.ForGroups(u.Claims));

        public static bool IsAdmin(Store store, HttpContext c)
        {
            var u = ServerHost.Caller(store, c);
            return u != null ? store.IsStaff(u) : ServerHost.Authorized(store, c);
        }

        public static bool CanUseRoom(Store store, User u, string roomId)
        {
            if (string.IsNullOrEmpty(roomId)) return false;
            if (roomId.EndsWith("_staff")) return roomId == u.Id + "_staff" || store.IsStaff(u);
            if (roomId.EndsWith("_chat")) return u.Claims.Contains("g_" + roomId.Substring(0, roomId.Length - 5)) || store.IsStaff(u);
            var ids = roomId.Split('_');
            return ids.Length == 2 && ids.Contains(u.Id) && ids.All(store.Users.ContainsKey);
        }

        /// <summary>A seed list page's cells get "lastUpdate" = when the page they lead to last changed (the "new" badge), else when their own page did.</summary>
        public static void Stamp(Store store, JsonNode page)
        {
            foreach (var cell in page["Payload"]?["cells"] as JsonArray ?? new JsonArray())
                if (cell is JsonObject o && o["lastUpdate"] == null)
                    o["lastUpdate"] = store.PageTimes.TryGetValue(((string)o["routeTo"] ?? "").TrimStart('!'), out var t) ? t : store.PageTimes.GetValueOrDefault((string)page["CorrelationId"]);
        }
    }
}
