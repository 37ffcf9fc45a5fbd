using EventsApp.Core.ViewModels;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// Page of an "announcement" page: the announcement cells in the dynamic list.
    /// </summary>
    [ViewFor(typeof(AnnouncementsPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnnouncementsPage : ViewPage
    {
        public AnnouncementsPage()
        {
            InitializeComponent();
        }
    }
}
