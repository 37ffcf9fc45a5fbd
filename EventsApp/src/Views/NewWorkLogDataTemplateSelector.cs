/*
 * Picks the template that renders each work-log cell by matching the cell's Type string,
 * case-sensitively, against six lowercase keys. Anything that matches no key falls back to the
 * text template. The six templates are plain settable properties, so an unassigned one comes back
 * as null.
 */
using System;
using Xamarin.Forms;
using static EventsApp.Core.NewWorkLogItemViewModel;
using Cell = EventsApp.Core.NewWorkLogItemViewModel.Cell;

namespace EventsApp.Views
{

    public class NewWorkLogDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate { get; set; }
        public DataTemplate MultilineTemplate { get; set; }
        public DataTemplate DateTemplate { get; set; }
        public DataTemplate NumberTemplate { get; set; }
        public DataTemplate SingleChoiceTemplate { get; set; }
        public DataTemplate SearchUserTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A null Type becomes an empty string, which matches no case and so reaches the
            // default branch.
            var t = (item as Cell).Type ?? "";
            switch (t)
            {
                case "text":
                    return TextTemplate;
                case "multiline":
                    return MultilineTemplate;
                case "date":
                    return DateTemplate;
                case "number":
                    return NumberTemplate;
                case "singlechoice":
                    return SingleChoiceTemplate;
                case "searchuser":
                    return SearchUserTemplate;
                // Unlisted kinds, such as "checkbox" or "Text" with a capital letter, render with
                // the text template.
                default:
                    return TextTemplate;
            }
        }

    }
}
