/*
 * Data carrier for one chat message; ChatModule matches RoomId against the room a subscriber asked
 * for, and the other fields are plain values.
 */
using System;

namespace AppPagesModule
{
    /// <summary>
    /// A chat message of a room.
    /// </summary>
    public class Message
    {
        public string MessageId { get; set; }
        public string RoomId { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string Text { get; set; }
        public string FileKey { get; set; }
        public DateTime Date { get; set; }
        public MessageStatus Status { get; set; }
    }
}
