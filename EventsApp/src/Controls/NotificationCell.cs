/*
 * Builds the inbox row once, in code. The title and message follow the bound AppNotification
 * through bindings. The date line is set by hand each time the binding context changes, because it
 * combines several fields with a culture.
 */
using System.Globalization;
using EventsApp.Core;
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Row of the notification inbox (an AppNotification): title (bold while unread), message and
    /// the received date in the notification's language.
    /// </summary>
    public class NotificationCell : ViewCell
    {
        readonly Label date = new Label { FontSize = 12, Style = (Style)Application.Current.Resources["LabelFontSmall"] };

        public NotificationCell()
        {
            var title = new Label { FontSize = 16, Style = (Style)Application.Current.Resources["LabelFont"] };
            title.SetBinding(Label.TextProperty, "Title");
            // The title is bold only while IsRead is false. IsRead raises its change, so marking a
            // shown row as read drops the trigger and the title returns to its normal weight.
            title.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsRead"),
                Value = false,
                Setters = { new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold } }
            });
            var message = new Label { FontSize = 14, Style = (Style)Application.Current.Resources["LabelFont"] };
            message.SetBinding(Label.TextProperty, "Message");

            View = new StackLayout { Padding = new Thickness(15, 10), Spacing = 3, Children = { title, message, date } };
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is AppNotification n)
            {
                // An empty or null CultureString falls back to the device's current culture. An
                // unknown culture name makes the CultureInfo constructor throw.
                var culture = string.IsNullOrEmpty(n.CultureString) ? CultureInfo.CurrentCulture : new CultureInfo(n.CultureString);
                date.Text = n.ReceivedDate.ToString("d MMMM yyyy", culture) + " " + n.HourInfo + " " + n.ReceivedDate.ToString("HH:mm", culture);
            }
        }
    }
}
