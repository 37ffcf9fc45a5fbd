/*
 * Base popup page that fades in, takes its background from the resolved colour module, and copies
 * the view model's non-empty Title onto the page Title. When the binding context changes, it
 * raises ViewModel again so that the title subscription follows the new model, then calls the
 * SetNavbarIcons hook. Appearing and disappearing are passed on to the view model.
 */
using System.Reactive.Linq;
using AppCore;
using EventsApp.Core.Interfaces;
using Newtonsoft.Json.Linq;
using Nostromo.Interfaces;
using ReactiveUI;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Interfaces;
using Xamarin.Forms;
using EventsApp.Core;
using Rg.Plugins.Popup.Extensions;

namespace EventsApp
{
    public class ViewPopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        protected IColorModule colorHeplper;
        
        public virtual IPageViewModel ViewModel
        {
            get => BindingContext as IPageViewModel;
            set => BindingContext = value;
        }
        
        public bool CancelsTouchesInView = true;

        public ViewPopupPage()
        {
            Animation = new FadeAnimation();
            NavigationPage.SetBackButtonTitle(this, "");
            
            colorHeplper = App.MainContext.ResolveModule<IColorModule>();
            BackgroundColor = colorHeplper.GetColor(ColorTheme.AlternativeBackgroundColor);

            // Empty titles are skipped, so the page keeps its last non-empty title.
            this.WhenAnyValue(view => view.ViewModel.Title).
                Where(t => !string.IsNullOrEmpty(t)).
                BindTo(this, view => view.Title);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // ViewModel is computed from BindingContext, so its change must be raised by hand for
            // WhenAnyValue to see the new model.
            OnPropertyChanged("ViewModel");
            SetNavbarIcons();
        }
        
        protected virtual void SetNavbarIcons()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Device.BeginInvokeOnMainThread(()=>
            {
                ViewModel.Appearing();
            });
        }

        protected override void OnDisappearing()
        {
            ViewModel.Disappearing();
            base.OnDisappearing();
        }
    }
}
