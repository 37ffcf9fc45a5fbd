using EventsApp.Core;
using Nostromo;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// Page of a "list" page (and of ListPageBackgroundViewModel, which adds nothing): the cells of
    /// the payload in the dynamic list; pulling down reloads the page from the server.
    /// </summary>
    [ViewFor(typeof(ListPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListPage : ViewPage
    {
        public ListPage()
        {
            InitializeComponent();
        }
    }
}
