/*
 * Holds one inbox entry's fields as plain properties. Only IsRead raises a change notification, so
 * it is the one value that a shown row follows after binding. The other fields are read when the
 * row binds.
 */
using System;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// A row of the notification inbox (made from an AppPagesModule.Notification).
    /// </summary>
    public class AppNotification : ReactiveObject
    {
        public string NotificationId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Section { get; set; }
        public string RouteTo { get; set; }
        public DateTime ReceivedDate { get; set; }
        public string HourInfo { get; set; }
        public string CultureString { get; set; }

        private bool _isRead;
        public bool IsRead
        {
            get => _isRead;
            set => this.RaiseAndSetIfChanged(ref _isRead, value);
        }
    }
}
