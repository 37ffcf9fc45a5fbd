/*
 * Builds pages from view models and shows them on this navigation stack or as modals, and goes
 * back by popping, popping to the root, or swapping in a new root page. Both navigation methods
 * first close every open popup. Each view model it shows gets this navigator assigned, so further
 * navigation from that view model goes through the same instance.
 */
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using Rg.Plugins.Popup.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace EventsApp
{
    using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;
    using Page = Xamarin.Forms.Page;
    using NavigationPage = Xamarin.Forms.NavigationPage;

    public class ModalNavigator : MainNavigationPage, IPageNavigator
    {
        readonly Color iconColor;

        public ModalNavigator(Page root, Color iconColor) : base(root)
        {
            this.iconColor = iconColor;
            // On iOS 13 and lower, modals are shown full-screen; on later versions the platform's
            // automatic style applies.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (Xamarin.Essentials.DeviceInfo.Version.Major <= 13)
                {
                    this.On<Xamarin.Forms.PlatformConfiguration.iOS>()
                        .SetModalPresentationStyle(iOSSpecific.UIModalPresentationStyle.FullScreen);
                }
                else
                {
                    this.On<Xamarin.Forms.PlatformConfiguration.iOS>()
                        .SetModalPresentationStyle(iOSSpecific.UIModalPresentationStyle.Automatic);
                }
            }
        }

        /// <summary>
        /// Puts the new page beneath the current root, then pops to it without animation, so the
        /// new page is left as the only page on the stack.
        /// </summary>
        void ReplaceMainPage(Page page)
        {
            var viewModel = (page as ViewPage).ViewModel;
            var oldRoot = Navigation.NavigationStack[0];
            Navigation.InsertPageBefore(page, oldRoot);
            Navigation.PopToRootAsync(false);
        }

        public async Task BackAsync(NavigatorSettings settings)
        {
            // When the settings are not NavigationSettings, this is null and the non-modal path
            // falls through to a single PopAsync.
            var aps = settings as NavigationSettings;
            if (PopupNavigation.Instance.PopupStack.Any())
            {
                await PopupNavigation.Instance.PopAllAsync(true);
            }
            if (settings.IsModal)
            {
                await ((NavigableElement)this).Navigation.PopModalAsync(true);
            }
            else
            {
                if (aps?.PopToRoot == true)
                {
                    // With a new root view model, its page is built and bound the same way
                    // NavigateToAsync does it, then replaces the whole stack.
                    if (aps.NewRoot != null)
                    {
                        var replacePage = Build.View<Page>(aps.NewRoot);
                        replacePage.BindingContext = aps.NewRoot;
                        aps.NewRoot.Navigator = this;
                        ReplaceMainPage(replacePage);
                    }
                    else
                    {
                        await PopToRootAsync(settings.UsePlatformAnimation);
                    }
                }
                else
                {
                    await PopAsync(settings.UsePlatformAnimation);
                }
            }
        }

        public async Task NavigateToAsync(IPageViewModel viewmodel, NavigatorSettings settings)
        {
            if (PopupNavigation.Instance.PopupStack.Any())
            {
                await PopupNavigation.Instance.PopAllAsync(true);
            }

            // Assigned before the page is built, so the view model already has its navigator when
            // the page is bound to it.
            viewmodel.Navigator = this;
            var page = Build.View<Page>(viewmodel);
            page.BindingContext = viewmodel;
            NavigationPage.SetIconColor(page, iconColor);
            if (settings.IsModal)
            {
                await ((NavigableElement)this).Navigation.PushModalAsync(page, settings.UsePlatformAnimation);
            }
            else
            {
                await PushAsync(page, settings.UsePlatformAnimation);
            }
        }
    }
}
