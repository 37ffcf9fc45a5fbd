/*
 * One agenda event as plain settable properties: id, texts, place, start and end times, link and
 * route value.
 */
using System;

namespace EventsWS
{
    public class AgendaEvent
    {
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Place { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Link { get; set; }
        public string RouteTo { get; set; }
    }
}
