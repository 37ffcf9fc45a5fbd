/*
 * One translation entry: lookup key, translator comment and translated value.
 */
namespace EventsApp.Core.Models
{
    public class Translation
    {
        public string Key { get; set; }

        public string Comment { get; set; }

        public string Value { get; set; }
    }
}
