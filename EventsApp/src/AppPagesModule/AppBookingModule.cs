using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;
using Caching;
using EventsWS;
using Newtonsoft.Json;

namespace AppPagesModule
{
    /// <summary>
    /// Meeting-room booking of a booking module: the server gives the bookable slots per day and
    /// room and the module's bookings; the free start and end times are worked out here from both.
    /// </summary>
    public class AppBookingModule : IAppModule
    {
        private readonly IRestAppModule _rest;
        private readonly ICacheModule _cache;
        private readonly AppPagesModule _pages;

        public IAppCoreContext Context { get; set; }

        public AppBookingModule(IRestAppModule rest, ICacheModule cache, AppPagesModule pages)
        {
            _rest = rest;
            _cache = cache;
            _pages = pages;
        }

        public Task<IEnumerable<DateBooking>> GetAvailability(string moduleId, string channel) =>
            GetAvailability(moduleId, channel, TimeSpan.Zero);

        public async Task<IEnumerable<DateBooking>> GetAvailability(string moduleId, string channel, TimeSpan cacheExpiration) =>
            await fetch<List<DateBooking>>($"booking_{moduleId}_availability_ch_{channel}", $"/booking/{moduleId}/availability?channel={channel}", cacheExpiration);

        /// <summary>
        /// Every booking of the module's rooms (the user's own have UserId = the user).
        /// </summary>
        public Task<IEnumerable<BookingRoom>> FetchMyBookingRooms(string moduleId) => FetchMyBookingRooms(moduleId, TimeSpan.Zero);

        public async Task<IEnumerable<BookingRoom>> FetchMyBookingRooms(string moduleId, TimeSpan cacheExpiration) =>
            await fetch<List<BookingRoom>>(bookingsKey(moduleId), $"/booking/{moduleId}/bookings", cacheExpiration);

        public async Task<IEnumerable<DateTime>> FetchBookingDates(string moduleId)
        {
            var days = await GetAvailability(moduleId, _pages.CurrentChannel);
            // Unspecified kind, so the date survives a round trip through its "O" text unchanged.
            return days.Select(d => DateTime.SpecifyKind(d.Date.Date, DateTimeKind.Unspecified)).Distinct().OrderBy(d => d).ToList();
        }

        /// <summary>
        /// The day's slots: start ID → start time.
        /// </summary>
        public async Task<Dictionary<string, string>> FetchBookingSlots(string moduleId, DateTime date)
        {
            var slots = daySlots(await GetAvailability(moduleId, _pages.CurrentChannel), date, null);
            return toDictionary(slots.Select(s => s.SlotTime.StartTime));
        }

        /// <summary>
        /// Start times of the room's slots that no booking (but excludeBookingId, the one being
        /// edited) covers.
        /// </summary>
        public async Task<Dictionary<string, string>> FetchBookingAllAvailableStartHours(string moduleId, DateTime date, string roomId, string excludeBookingId, TimeSpan cacheExpiration)
        {
            var free = await freeSlots(moduleId, date, roomId, excludeBookingId, cacheExpiration);
            return toDictionary(free.Where(s => s.Item2).Select(s => s.Item1.SlotTime.StartTime));
        }

        /// <summary>
        /// End times reachable from the slot starting at startId through free slots that follow one
        /// another without a gap.
        /// </summary>
        public async Task<Dictionary<string, string>> FetchBookingAvailableEndHours(string moduleId, DateTime date, string roomId, string startId, string excludeBookingId, TimeSpan cacheExpiration)
        {
            var free = await freeSlots(moduleId, date, roomId, excludeBookingId, cacheExpiration);
            var ends = new List<DateTimeText>();
            string previousEnd = null;
            foreach (var (slot, isFree) in free.SkipWhile(s => s.Item1.SlotTime.StartTime.ID != startId))
            {
                if (!isFree || (previousEnd != null && slot.SlotTime.StartTime.ID != previousEnd))
                    break;
                ends.Add(slot.SlotTime.EndTime);
                previousEnd = slot.SlotTime.EndTime.ID;
            }
            return toDictionary(ends);
        }

        public Task<RestResponse> PostRoomBooking(string moduleId, BookingRoom booking) =>
            send(moduleId, () => _rest.Post($"/booking/{moduleId}", JsonConvert.SerializeObject(booking)));

        public Task<RestResponse> PutRoomBooking(string moduleId, BookingRoom booking) =>
            send(moduleId, () => _rest.Put($"/booking/{moduleId}/{booking.ID}", JsonConvert.SerializeObject(booking)));

        public async Task<RestResponse> DeleteMyBookingRoom(string bookingId)
        {
            var response = await _rest.Delete($"/booking/{bookingId}");
            await _cache.InvalidateCacheFor(bookingsKey("*"));
            return response;
        }

        private static string bookingsKey(string moduleId) => $"booking_{moduleId}_bookings";

        private async Task<RestResponse> send(string moduleId, Func<Task<RestResponse>> request)
        {
            var response = await request();
            await _cache.InvalidateCacheFor(bookingsKey(moduleId));
            return response;
        }

        /// <summary>
        /// With a cacheExpiration, a copy younger than it is used; otherwise the server is asked
        /// and the copy only stands in when it cannot be reached.
        /// </summary>
        private async Task<T> fetch<T>(string key, string url, TimeSpan cacheExpiration) where T : class
        {
            var operation = _cache.Get(key, async ct =>
            {
                var response = await _rest.Get(url);
                if (!response.Success)
                    throw new InvalidOperationException($"{url}: {response.StatusCode}", response.Exception);
                return response.ContentAs<T>();
            });
            var offline = TimeSpan.FromDays(EventsApp.Core.Globals.CacheOfflineTimeExpiration);
            return cacheExpiration == TimeSpan.Zero ? await operation.TryGet(offline) : await operation.CacheOrGet(cacheExpiration, offline);
        }

        private static IEnumerable<Slot> daySlots(IEnumerable<DateBooking> days, DateTime date, string roomId)
        {
            return days.Where(d => d.Date.Date == date.Date)
                .SelectMany(d => d.Slots)
                .Where(s => roomId == null || s.Rooms.Any(r => r.Room?.CorrelationId == roomId))
                .OrderBy(s => int.Parse(s.SlotTime.StartTime.ID));
        }

        private async Task<List<(Slot, bool)>> freeSlots(string moduleId, DateTime date, string roomId, string excludeBookingId, TimeSpan cacheExpiration)
        {
            var slots = daySlots(await GetAvailability(moduleId, _pages.CurrentChannel, cacheExpiration), date, roomId);
            var bookings = (await FetchMyBookingRooms(moduleId, cacheExpiration))
                .Where(b => b.IdRoom == roomId && b.Date.Date == date.Date && b.ID != excludeBookingId)
                .ToList();
            return slots.Select(s =>
            {
                var start = int.Parse(s.SlotTime.StartTime.ID);
                var taken = bookings.Any(b => int.Parse(b.From.ID) <= start && start < int.Parse(b.To.ID));
                return (s, !taken);
            }).ToList();
        }

        private static Dictionary<string, string> toDictionary(IEnumerable<DateTimeText> times)
        {
            var result = new Dictionary<string, string>();
            foreach (var time in times)
                result[time.ID] = time.Text;
            return result;
        }
    }
}
