/*
 * Popup burger menu sized to the app navigation bar. It closes itself by popping from the popup
 * stack when the close control is tapped or when its view model signals navigation. The view
 * model's OnNavigate callback is set again on every binding-context change. Pull-to-refresh is
 * passed on to the view model's refresh command.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using AppCore.Interfaces;
using AppCore.UI.Views;
using ReactiveUI;
using Nostromo;
using Nostromo.Interfaces;
using System;
using EventsApp.Core;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Interfaces;
using Rg.Plugins.Popup.Pages;
using System.Reactive.Linq;
using EventsApp.Core.Interfaces;
using AppCore;
using EventsApp.Helpers;
using Xfinium.Pdf.Editing.Resources;
using PeldeTia;

namespace EventsApp
{
    [ViewFor(typeof(BurgerMenuViewModel))]
    public partial class BurgerMenuPage : ViewPopupPage
    {
        public BurgerMenuPage()
        {
            InitializeComponent();

            bar.HeightRequest = Measures.AppNavigationBarHeight;
            closeButton.HeightRequest = Measures.AppNavigationBarHeight;
            // Keeps the close button 8 units narrower than it is tall, so a bar height of 44 gives
            // a width of 36.
            closeButton.WidthRequest = closeButton.HeightRequest - 8;
            closeButton.Margin = new Thickness(0, 0, Measures.AppNavigatAppNavigationBarInset_Right, 0);
        }

        public async Task CloseBurger()
        {
            await Navigation.PopPopupAsync();
        }

        void Handle_Refreshing(object sender, System.EventArgs e)
        {
            // Executes the refresh command on the main thread rather than on the calling thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                (ViewModel as ListPageViewModel).RefreshCommand.Execute(null);    
            });
        }

        async void Handle_Tapped(object sender, System.EventArgs e)
        {
            await CloseBurger();
        }
        
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            (ViewModel as BurgerMenuViewModel).OnNavigate = async () =>
            {
                await CloseBurger();
            };
        }
    }
}
