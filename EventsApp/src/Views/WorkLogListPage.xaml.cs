/*
 * Code-behind for a Xamarin.Forms list page bound to WorkLogListPageViewModel, which passes
 * pull-to-refresh, item taps and button clicks on to that view model's commands.
 */
using System;
using EventsApp.Core;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ViewFor(typeof(WorkLogListPageViewModel))]
    public partial class WorkLogListPage : ViewPage
    {
        public WorkLogListPage()
        {
            InitializeComponent();
        }

        private void Handle_Refreshing(System.Object sender, System.EventArgs e)
        {
            // The refresh command is queued onto the UI thread rather than run inside the event
            // handler.
            Device.BeginInvokeOnMainThread(() =>
            {
                (ViewModel as WorkLogListPageViewModel).RefreshCommand.Execute(null);
            });
        }

        private async void Handle_ItemTapped(System.Object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // Taps that carry no item are ignored; an item that is not a Cell reaches
            // ShowItemCommand as null.
            if (e.Item != null)
            {
                (ViewModel as WorkLogListPageViewModel)?.ShowItemCommand?.Execute(e.Item as WorkLogListPageViewModel.Cell);
            }
        }

        /// <summary>
        /// NewItemCommand is executed with a null parameter.
        /// </summary>
        private void SfButton_Clicked(object sender, EventArgs e)
        {
            (ViewModel as WorkLogListPageViewModel)?.NewItemCommand?.Execute(default);
        }
    }
}
