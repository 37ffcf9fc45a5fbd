/*
 * Plain holder for a request URL and an AllowCache flag, with no validation.
 */
namespace EventsApp
{
    public class RestRequest
    {
        public string Url { get; set; }
        public bool AllowCache { get; set; }
    }
}
