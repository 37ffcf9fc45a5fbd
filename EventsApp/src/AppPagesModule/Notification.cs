/*
 * Plain data of one notification as NotificationModule receives it from the hub's Notification
 * event, with no logic of its own.
 */
using System;

namespace AppPagesModule
{
    public class Notification
    {
        public string NotificationId { get; set; }
        public string Title { get; set; }
        public string ShortTitle { get; set; }
        public string Section { get; set; }
        public string RouteTo { get; set; }
        public DateTime SentDate { get; set; }
        public bool IsRead { get; set; }
    }
}
