using System;
using System.Collections.Generic;

namespace EventsWS
{
    public class Room
    {
        public string CorrelationId { get; set; }
        public string Name { get; set; }
        public int Capacity { get; set; }
        /// <summary>
        /// Hours from UTC of the room's place.
        /// </summary>
        public int TimeZone { get; set; }
        public string Info { get; set; }
        public Dictionary<string, string> ChannelDictionary { get; set; }
    }

    /// <summary>
    /// A slot time: the ID is the hour times 100 with quarters as 25, 50, 75 ("950" is 9:30), the
    /// text is "HH:mm".
    /// </summary>
    public class DateTimeText
    {
        public string ID { get; set; }
        public string Text { get; set; }
    }

    public class BookingRoom
    {
        public string ID { get; set; }
        public string IdRoom { get; set; }
        public DateTime Date { get; set; }
        public DateTimeText From { get; set; }
        public DateTimeText To { get; set; }
        public int TypeMeeting { get; set; }
        public string Customer { get; set; }
        public string Reason { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// The bookable slots of one day.
    /// </summary>
    public class DateBooking
    {
        public DateTime Date { get; set; }
        public List<Slot> Slots { get; set; } = new List<Slot>();
    }

    public class Slot
    {
        public SlotTime SlotTime { get; set; }
        public List<SlotRoom> Rooms { get; set; } = new List<SlotRoom>();
    }

    public class SlotTime
    {
        public DateTimeText StartTime { get; set; }
        public DateTimeText EndTime { get; set; }
    }

    public class SlotRoom
    {
        public Room Room { get; set; }
    }

    /// <summary>
    /// Key/text pairs of a combo, in the order given.
    /// </summary>
    public class Source : List<KeyValuePair<string, string>>
    {
        public Source()
        {
        }

        public Source(IEnumerable<KeyValuePair<string, string>> items) : base(items)
        {
        }
    }
}
