using System.Threading.Tasks;
using AppCore;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using Nostromo.Interfaces;
using ReactiveUI;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Base page of the app's screens: the binding context is the page's view model, the view
    /// model hears Appearing/Disappearing, and the navigation bar gets the notifications and
    /// burger-menu items unless a page overrides SetNavbarIcons.
    /// </summary>
    public class ViewPage : ContentPage
    {
        protected IColorModule colorHelper;

        public virtual IPageViewModel ViewModel
        {
            get => BindingContext as IPageViewModel;
            set => BindingContext = value;
        }

        public ViewPage()
        {
            NavigationPage.SetBackButtonTitle(this, "");

            // Needs App.MainContext to be set up before any page is constructed.
            colorHelper = App.MainContext.ResolveModule<IColorModule>();
            BackgroundColor = colorHelper.GetColor(ColorTheme.BackgroundColor);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // ViewModel is derived from BindingContext, so its change is raised here.
            OnPropertyChanged(nameof(ViewModel));
            SetNavbarIcons();
        }

        /// <summary>
        /// Adds the notifications item and, when the main page asks for it (payload showBurger),
        /// the burger-menu item that opens the "burgermenu" page as a popup.
        /// </summary>
        protected virtual void SetNavbarIcons()
        {
            if (!(ViewModel is BaseViewModel vm))
                return;

            var color = colorHelper.GetColor(ColorTheme.SecondaryColor);
            ToolbarItems.Add(new ToolbarItem
            {
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-bell}}", 25, color),
                Command = ReactiveCommand.CreateFromTask(vm.ShowNotifications)
            });
            if (vm.ShowBurgerMenu)
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-bars}}", 25, color),
                    Command = ReactiveCommand.CreateFromTask(() => ShowBurgerMenu(vm))
                });
            }
        }

        async Task ShowBurgerMenu(BaseViewModel vm)
        {
            var menu = await vm.GetBurgerMenu();
            menu.Navigator = vm.Navigator;
            var popup = Build.View<PopupPage>(menu);
            popup.BindingContext = menu;
            await Navigation.PushPopupAsync(popup);
        }

        /// <summary>
        /// Tells the view model that the page is shown; MainPage calls it for the first tab.
        /// </summary>
        public void RaiseAppearing()
        {
            ViewModel?.Appearing();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Device.BeginInvokeOnMainThread(RaiseAppearing);
        }

        protected override void OnDisappearing()
        {
            ViewModel?.Disappearing();
            base.OnDisappearing();
        }
    }

    /// <summary>
    /// ViewPage whose ViewModel has the page's own view model type.
    /// </summary>
    public class ViewPage<TViewModel> : ViewPage where TViewModel : class
    {
        public new TViewModel ViewModel
        {
            get => BindingContext as TViewModel;
            set => BindingContext = value;
        }
    }
}
