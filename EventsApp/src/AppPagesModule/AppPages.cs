/*
 * Enums for lead contact kinds and message delivery states, where failure states are negative.
 */
namespace AppPagesModule
{
    public enum LeadContactEventType
    {
        Event = 0, Visit = 1
    }

    public enum MessageStatus
    {
        Failed = -2,
        Sending = -1,
        Sent = 0,
        Received = 1,
        Read = 2
    }
}
