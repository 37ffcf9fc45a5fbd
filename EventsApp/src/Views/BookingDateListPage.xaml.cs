using EventsApp.Core;
using EventsApp.Core.ViewModels;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    /// <summary>
    /// Page of a "booking" page: the bookable dates under a "select a date" header; a date opens
    /// the room schedule of that day.
    /// </summary>
    [ViewFor(typeof(BookingDateListPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookingDateListPage : ViewPage
    {
        public BookingDateListPage()
        {
            InitializeComponent();
        }
    }
}
