using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    /// <summary>
    /// New or booked room slot: the fields and the save / delete-or-cancel buttons are cells of the
    /// list.
    /// </summary>
    [ViewFor(typeof(BookingEditPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookingEditPage : ViewPage
    {
        public BookingEditPage()
        {
            InitializeComponent();
        }
    }
}
