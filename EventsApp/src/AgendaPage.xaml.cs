using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// Page of an "agenda" page: its days (or its events) in the dynamic list.
    /// </summary>
    [ViewFor(typeof(AgendaPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AgendaPage : ViewPage
    {
        public AgendaPage()
        {
            InitializeComponent();
        }
    }
}
