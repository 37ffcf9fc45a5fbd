/*
 * Gallery search input: a tag, an optional From bound and a To bound.
 */
using EventsWS.Models;

namespace EventsApp.Core.Models
{
    public class SearchGalleryRequest
    {
        public string Tag { get; set; }
        public long? From { get; set; }
        public long To { get; set; }
    }
}
