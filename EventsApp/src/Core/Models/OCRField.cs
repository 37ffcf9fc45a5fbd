/*
 * Describes one form field by name, with visibility and required flags.
 */
namespace EventsApp.Core.Models
{
    public class OCRField
    {
        public string Name { get; set; }

        public bool Visible { get; set; }

        public bool Required { get; set; }
    }
}
