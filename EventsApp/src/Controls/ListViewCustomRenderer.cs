using Xamarin.Forms;

namespace Xamarin.Android
{
    /// <summary>
    /// The list base class DynamicList.xaml names (clr-namespace:Xamarin.Android): the app's own
    /// EventsApp.ListViewCustomRenderer under the name and constructor argument DynamicList uses.
    /// </summary>
    public class ListViewCustomRenderer : EventsApp.ListViewCustomRenderer
    {
        public ListViewCustomRenderer(ListViewCachingStrategy caching) : base(caching)
        {
        }
    }
}
