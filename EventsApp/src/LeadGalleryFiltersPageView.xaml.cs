/*
 * Keeps the "Da" date picker's maximum in step with the view model's DaMaximumDate, re-read each
 * time the binding context swaps VM. Tapping a date label focuses its picker; leaving a picker
 * with no date fills in its current Date.
 */
using System;
using System.Reactive.Linq;
using EventsApp.Core;
using Nostromo;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [ViewFor(typeof(LeadGalleryFiltersPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeadGalleryFiltersPageView : ViewPage
    {
        public LeadGalleryFiltersPageView()
        {
            InitializeComponent();
            // DateTime.MinValue is skipped, so an unset default date never becomes the picker's
            // upper limit.
            this.WhenAnyValue(x => x.VM.DaMaximumDate)
                .Where(dt => dt > DateTime.MinValue)
                .Subscribe(dt =>
                    {
                        dpDa.MaximumDate = dt;
                    });
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            VM = BindingContext as LeadGalleryFiltersPageViewModel;

            // VM's plain setter raises nothing, so this notification lets the WhenAnyValue chain
            // see the new view model.
            OnPropertyChanged(nameof(VM));
        }

        public LeadGalleryFiltersPageViewModel VM { get; private set; }

        void DateDaLabel_Tapped(object sender, EventArgs e) => dpDa.Focus();
        void DateALabel_Tapped(object sender, EventArgs e) => dpA.Focus();

        void Handle_Unfocused(object sender, FocusEventArgs e)
        {
            var dp = sender as NullableDatePicker;
            if (!dp.NullableDate.HasValue)
            {
                dp.NullableDate = dp.Date;
            }
        }
    }
}
