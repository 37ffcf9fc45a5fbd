/*
 * Code-behind for a page tied to WebLinkPageViewModel by the ViewFor attribute; its constructor
 * only loads the compiled XAML.
 */
using Nostromo;
namespace EventsApp
{
    using Xamarin.Forms.Xaml;
    using Core;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ViewFor(typeof(WebLinkPageViewModel))]
    public partial class WebLinkPageView : ViewPage
    {
        public WebLinkPageView()
        {
            InitializeComponent();
        }
    }
}
