/*
 * Carousel control that adds a bindable ScrollEnabled flag, defaulting to true, stored in a
 * BindableProperty so it can be bound and observed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.App;
using Xamarin.Forms.Xaml;
using CarouselView.FormsPlugin.Abstractions;

namespace EventsApp
{
    public class MyCarouselViewControl : CarouselViewControl
    {
        public static readonly BindableProperty ScrollEnabledProperty = BindableProperty.Create(nameof(ScrollEnabled), typeof(bool), typeof(MyCarouselViewControl), true);

        public bool ScrollEnabled {
            get => (bool)GetValue(ScrollEnabledProperty);
            set => SetValue(ScrollEnabledProperty, value);
        }
    }
}
