/*
 * Drives a room-booking schedule page. Tapping a room in the list sets it as the view model's
 * selected room. Tapping the schedule calls the view model's AddEditAppointment, either to edit
 * one of the user's own bookings or to add a new one. Each loaded appointment is drawn with a
 * custom colored label.
 */
using System;
using AppCore.Rest;
using AppCore.Settings;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using ReactiveUI.XamForms;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Syncfusion.ListView.XForms;
using EventsApp.Core;
using Syncfusion.SfSchedule.XForms;

namespace EventsApp.Views
{
    [ViewFor(typeof(BookingScheduleViewModel))]
	public partial class BookingSchedulePage : ViewPage
    {
        public BookingSchedulePage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The view model is cast without a null check, so it must already be a
            // BookingScheduleViewModel when the context changes. The .Date strips the time, so the
            // schedule opens at the start of that day.
            this.Schedule.MoveToDate = ((ViewModel as BookingScheduleViewModel).Date.Date);
        }

        // A tapped room becomes the selected one, whose bookings the schedule shows.
        void roomList_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            (ViewModel as BookingScheduleViewModel).SelectedRoom = e.ItemData as SARoom;
        }

        async void Schedule_CellTapped(object sender, CellTappedEventArgs args)
        {
            if (args != null)
            {
                // A tap on an empty cell has no Core.Appointment and falls to the add path,
                // passing the tapped time, DateTime.MinValue as the end and false.
                if (args.Appointment is Core.Appointment)
                {
                    var selectedAppointment = args.Appointment as Core.Appointment;
                    // Only the user's own appointments open for editing; taps on other people's
                    // bookings do nothing.
                    if(selectedAppointment.IsMyAppointment)
                        await (ViewModel as BookingScheduleViewModel).AddEditAppointment(selectedAppointment.From, selectedAppointment.To, true);

                }
                else
                {
                    //Handle add new appointments
                    await (ViewModel as BookingScheduleViewModel).AddEditAppointment(args.Datetime, DateTime.MinValue, false);
                }
            }
        }

        void Schedule_OnAppointmentLoadedEvent(object sender, AppointmentLoadedEventArgs args)
        {
            if (args != null && args.appointment is Core.Appointment)
            {
                Core.Appointment appoint = args.appointment as Core.Appointment;
                // Both resource keys used here must exist in the application resources, or the
                // lookup or cast fails while appointments load.
                var appointFont = (OnPlatform<string>)Xamarin.Forms.Application.Current.Resources["Primary-Regular"];

                // Replaces the default appointment view with the subject in white 14-point text on
                // PrimaryColor.
                args.view = new ContentView { BackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["PrimaryColor"],
                    Content = new Label() { Text = appoint.Subject, TextColor = Color.White, FontFamily = appointFont, FontSize = 14, Margin= new Thickness(5,5) } };
                // Other people's bookings switch to SecondaryColor so they stand apart from the
                // user's own.
                if (!appoint.IsMyAppointment)
                {
                    var secondaryColor = (Color)Xamarin.Forms.Application.Current.Resources["SecondaryColor"];
                    args.view.BackgroundColor = secondaryColor;
                }
             }
        }
    }
}
