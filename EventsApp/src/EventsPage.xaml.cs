using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// One day of the agenda: event cells and separators (EventsPageDataTemplate). A tap on an
    /// event is taken by the cell itself (TapArrowCommand).
    /// </summary>
    [ViewFor(typeof(EventsPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventsPage : ViewPage
    {
        public EventsPage()
        {
            InitializeComponent();
        }
    }
}
