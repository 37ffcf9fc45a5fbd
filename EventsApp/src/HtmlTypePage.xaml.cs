/*
 * Hosts a web view page for an HTML view model: it passes the view model's native function table
 * into the web view and sends load and pull-to-refresh events back to the view model. Page
 * visibility and the app's foreground state both feed setPageActive, which sends "resume" or
 * "pause" DOM events to the loaded document only when the active flag changes. After a load
 * finishes, the page waits two seconds, then enables back navigation and dispatches "pageLoaded".
 * Leaving the parent ends the foreground subscription and blanks the web view, and gaining a
 * parent subscribes again.
 */
using EventsApp.Core.ViewModels;
using Nostromo;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PeldeTia;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using AppCore.Crypto;
using EventsApp.Core.Interfaces;
using EventsApp.Views;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.XamForms;
using Nostromo.Attributes;

namespace EventsApp
{
    [ViewFor(typeof(HtmlWebPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HtmlTypePage : ViewPage
    {
        private HtmlWebPageViewModel webPageViewModel;
        public HtmlWebPageViewModel WebPageViewModel {
            get => webPageViewModel;
            set {
                webPageViewModel = value;
                OnPropertyChanged(nameof(WebPageViewModel));
            }
        }

        private IReadOnlyDictionary<string, Func<string, Task<object[]>>> nativeFuncs;

        public IReadOnlyDictionary<string, Func<string, Task<object[]>>> NativeFuncs
        {
            get => nativeFuncs;
            set
            {
                nativeFuncs = value;
                // All previously registered functions are removed before the new set is
                // registered, so a replaced dictionary leaves no stale entries, and a null
                // dictionary leaves the web view with none.
                webview.RemoveAllFunctions();

                if (nativeFuncs != null)
                    foreach (var x in nativeFuncs)
                        webview.RegisterNativeFunction(x.Key, x.Value);
            }
        }

        public Task<object> apiNavigateRequest(string pagenav)
        {
            return null;
        }

        private bool pageActive = false;
        private IDisposable disp;

        public HtmlTypePage()
        {
            InitializeComponent();

            // Watches NativeFuncs through WebPageViewModel, so either a new view model or a
            // changed table on the current one reassigns NativeFuncs and re-registers the
            // functions.
            this.WhenAnyValue(x => x.WebPageViewModel.NativeFuncs).BindTo(this, x => x.NativeFuncs);
            
            // Stays false until a load has finished and its two-second wait has passed.
            CanGoBack = false;

            webview.OnStartLoad = Webview_OnStartLoad;
            webview.OnFinishLoad = async () => await Webview_OnFinishLoad();
            refreshView.Refreshing += RefreshView_Refreshing;
        }

        private void RefreshView_Refreshing(object sender, EventArgs e)
        {
            ((ViewModel as HtmlWebPageViewModel)?.RefreshCommand as ICommand)?.Execute(null);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            WebPageViewModel = ViewModel as HtmlWebPageViewModel;
        }

        protected override void SetNavbarIcons()
        {
            // In modal mode only a close button is added, and the early return skips the base
            // icons.
            if ((ViewModel as HtmlWebPageViewModel).OpenInModal)
            {
                ToolbarItems.Add(new ToolbarItem()
                {
                    IconImageSource = Utils.GetImageSource("{{fal-times}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor), ""),
                    Command = ReactiveCommand.Create(async () => await (ViewModel as HtmlWebPageViewModel).CloseModal())
                });
                return;
            }

            base.SetNavbarIcons();
        }

        private void Webview_OnStartLoad()
        {
            WebPageViewModel?.StartLoading();
        }

        private async Task Webview_OnFinishLoad()
        {
            WebPageViewModel?.StopLoading();

            await Task.Delay(2000); // _safer_ wait a set number of milliseconds for web scripts to finish initializing

            CanGoBack = true;
            dispatchDocumentEvent("pageLoaded");
        }

        public bool CanGoBack { get; private set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            setPageActive(true);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            setPageActive(false);
        }

        void dispatchDocumentEvent(string eventName)
        {
            webview.InjectJavaScript($"document.dispatchEvent(new Event('{eventName}'));");
        }

        void setPageActive(bool active)
        {
            // Prevents duplicate events: OnAppearing followed by a foreground signal of true
            // dispatches "resume" only once.
            if (pageActive != active)
            {
                pageActive = active;
                dispatchDocumentEvent(active ? "resume" : "pause");
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (Parent == null)
            {
                // A null Parent means the page has been detached. Disposing the subscription stops
                // foreground changes from reaching this page, and loading about:blank unloads the
                // document.
                disp?.Dispose();
                disp = null;
                webview.Cleanup();
                webview.BaseUrl = "about:blank";
            }
            else if (disp == null)
            {
                // Subscribing only when disp is null keeps a single subscription across repeated
                // parent changes.
                disp = (Application.Current as App).Foreground.Subscribe(setPageActive);
            }
        }
    }
}
