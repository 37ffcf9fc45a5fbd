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
            // The view model's alerts are shown by its page.
            if (ViewModel is BaseViewModel model)
                model.DisplayAlertCommand = ReactiveCommand.CreateFromTask<string[], bool>(showAlert);
            SetNavbarIcons();
        }

        /// <summary>The view model's alert: title, message, cancel and, when given, accept (its answer).</summary>
        async Task<bool> showAlert(string[] texts)
        {
            if (texts.Length > 3)
                return await DisplayAlert(texts[0], texts[1], texts[3], texts[2]);
            await DisplayAlert(texts[0], texts[1], texts[2]);
            return false;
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
            // The menu navigates for the page that opened it, and closes before it does.
            menu.Navigator = vm.Navigator;
            ((BurgerMenuViewModel)menu).OnNavigate = () => Navigation.PopPopupAsync();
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

        /// <summary>
        /// A page put on a stack attaches its view model (it hears page updates) until it leaves.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (!(ViewModel is BaseViewModel vm))
                return;
            if (Parent != null)
                vm.Attached();
            else
                vm.Detached();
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
