/*
 * Three label styles, declared in lowercase: normal, title and small.
 */
namespace EventsApp.Core	
{
	public enum LabelStyleEnum
	{
		normal,
		title,
		small
	}
}
