// Stand-in for Rg.Plugins.Popup (Contracts.IPopupNavigation, Services.PopupNavigation.Instance):
// the popup stack; the text screen shows its top popup over the page and `back` pops it.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation : IPopupNavigation
    {
        readonly List<PopupPage> stack = new List<PopupPage>();

        public static IPopupNavigation Instance { get; } = new PopupNavigation();

        PopupNavigation()
        {
            Screen.Popups = () => PopupStack;
            Screen.PopPopup = () => PopAsync();
        }

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (stack)
                {
                    return stack.ToList();
                }
            }
        }

        /// <summary>
        /// The animate argument is ignored here and in PopAsync, so the page is added and appears
        /// at once, where Rg.Plugins.Popup plays the page's Animation when animate is true.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            lock (stack)
            {
                stack.Add(page);
            }
            // Over the app's page, so it finds the app's resources; it appears at once.
            page.Parent = Application.Current;
            ((IPageController)page).SendAppearing();
            Screen.Changed();
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (stack)
            {
                page = stack.LastOrDefault();
                if (page == null)
                {
                    throw new System.InvalidOperationException("no popup to pop");
                }
                stack.Remove(page);
            }
            ((IPageController)page).SendDisappearing();
            page.Parent = null;
            Screen.Changed();
            return Task.CompletedTask;
        }

        public async Task PopAllAsync(bool animate = true)
        {
            while (PopupStack.Count > 0)
            {
                await PopAsync(animate);
            }
        }
    }
}
