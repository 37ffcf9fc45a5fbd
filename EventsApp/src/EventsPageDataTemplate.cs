/*
 * Chooses a list row template per item: separator view models get SeparatorCellTemplate, and every
 * other item, null included, gets EventCellTemplate.
 */
using Xamarin.Forms;

namespace EventsApp
{
    public class EventsPageDataTemplate : DataTemplateSelector
    {
        public DataTemplate EventCellTemplate { get; set; }
        public DataTemplate SeparatorCellTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is Core.ListSeparatorViewModel)
            {
                return SeparatorCellTemplate;
            }

            return EventCellTemplate;
        }
    }
}
