/*
 * Hosts a web view and bridges it to a WebAppPageViewModel. Setting the binding context sets
 * WebPageViewModel and raises a property change, so the constructor's WhenAnyValue chain re-reads
 * the view model's NativeFuncs. Each function is wrapped in Task.Run and passed to the NativeFuncs
 * setter, which re-registers them all on the web view. Web view load start and finish are
 * forwarded to the view model, and CanGoBack opens after the first finished load.
 */
using EventsApp.Core.ViewModels;
using Nostromo;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [ViewFor(typeof(WebAppPageViewModel))]
    public partial class WebAppTypePage : ViewPage
    {
        public WebAppTypePage()
        {
            InitializeComponent();
            // Each new NativeFuncs dictionary from the view model is re-registered with the web
            // view through the setter below.
            // The view model's functions answer at once; the web view awaits them, off the UI thread.
            this.WhenAnyValue(x => x.WebPageViewModel.NativeFuncs)
                .Select(funcs => funcs?.ToDictionary(f => f.Key, f => (Func<string, Task<object[]>>)(data => Task.Run(() => f.Value(data)))))
                .BindTo(this, x => x.NativeFuncs);
            // Stays false until a load has finished and the delay in Webview_OnFinishLoad has
            // passed.
            CanGoBack = false;
            webview.OnStartLoad = Webview_OnStartLoad;
            webview.OnFinishLoad = async () => await Webview_OnFinishLoad();
        }

        private WebAppPageViewModel webPageViewModel;

        public WebAppPageViewModel WebPageViewModel
        {
            get => webPageViewModel;
            set
            {
                webPageViewModel = value;
                // Without this notification, the WhenAnyValue chain would never see a new view
                // model, and its functions would not reach the web view.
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

                webview.RemoveAllFunctions(); //Ensures we don't register duplicate functions

                // A null dictionary leaves the web view with no registered functions at all.
                if (nativeFuncs != null)
                    foreach (var nfs in nativeFuncs)
                        webview.RegisterNativeFunction(nfs.Key, nfs.Value);
            }
        }
        
        public Task<object> apiNavigateRequest(string pagenav)
        {
            return null;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            WebPageViewModel = ViewModel as WebAppPageViewModel;

            // The `as` cast yields null when the binding context holds another view model type, so
            // no dispatcher is set then.
            if(WebPageViewModel != null)
            {
                WebPageViewModel.BeginInvokeOnMainThread = Device.BeginInvokeOnMainThread;
            }
        }

        private void Webview_OnStartLoad()
        {
            WebPageViewModel?.StartLoading();
        }

        private async Task Webview_OnFinishLoad()
        {
            WebPageViewModel?.StopLoading();

            // CanGoBack turns true only 2000 ms after loading stops, and this code never sets it
            // back to false.
            await Task.Delay(2000);

            this.CanGoBack = true;
        }

        public bool CanGoBack { get; private set; }
    }
}
