/*
 * Plain data holder pairing a code and display name with a channel value.
 */
namespace EventsApp.Core.Models
{
	public class LanguageChannel
	{
		public string Code { get; set; }

		public string Name { get; set; }

		public string Channel { get; set; }
	}
}
