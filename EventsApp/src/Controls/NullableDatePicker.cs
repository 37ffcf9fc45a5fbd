using System;
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Date picker whose bound value may be empty: NullableDate is null until a date is picked
    /// or set, and follows Date from then on.
    /// </summary>
    public class NullableDatePicker : DatePicker
    {
        public static readonly BindableProperty NullableDateProperty = BindableProperty.Create(nameof(NullableDate), typeof(DateTime?), typeof(NullableDatePicker), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) =>
            {
                if (n is DateTime date)
                    ((NullableDatePicker)b).Date = date;
            });

        public DateTime? NullableDate { get => (DateTime?)GetValue(NullableDateProperty); set => SetValue(NullableDateProperty, value); }

        public NullableDatePicker()
        {
            DateSelected += (s, e) => NullableDate = e.NewDate;
        }
    }
}
