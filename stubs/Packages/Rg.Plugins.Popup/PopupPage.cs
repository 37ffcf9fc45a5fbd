// Stand-in for Rg.Plugins.Popup (Pages.PopupPage): a page shown over the current page; the text
// screen draws the popup stack on top of the page.
using Rg.Plugins.Popup.Interfaces.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>How the popup comes and goes; the text screen shows it at once.</summary>
        public IPopupAnimation Animation { get; set; }
    }
}
