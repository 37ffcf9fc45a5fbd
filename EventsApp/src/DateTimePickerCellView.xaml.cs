/*
 * Cell view whose tap handler asks the user for a date and then a time through dialogs, each
 * starting at the current moment, and stores both in its view model.
 */
using System;
using Acr.UserDialogs;
using EventsApp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class DateTimePickerCellView : BaseViewCell
    {
        public DateTimePickerCellView()
        {
            InitializeComponent();
        }

        private void Picker_DateSelected(object sender, FocusEventArgs e)
        {

        }

        private async void DateLabel_Tapped(object sender, EventArgs e)
        {
            var date = await UserDialogs.Instance.DatePromptAsync(new DatePromptConfig() { SelectedDate = DateTime.Now });
            // Cancelling either prompt returns early, so the view model changes only after both
            // are confirmed.
            if (!date.Ok)
                return;
            var time = await UserDialogs.Instance.TimePromptAsync(new TimePromptConfig() { SelectedTime = DateTime.Now.TimeOfDay});
            if (!time.Ok)
                return;
            (ViewModel as DateTimePickerCellViewModel).SelectedDate = date.SelectedDate; 
            (ViewModel as DateTimePickerCellViewModel).SelectedTime = time.SelectedTime;
        }
    }
}
