/*
 * Shows a modal page with a web view that loads a provider's login or registration URL and watches
 * for redirects that match configured callback patterns. When a redirect matches, the page pulls a
 * token out of a named regex group and turns it into a user identity. It closes itself and then
 * passes that identity, or the error, to the caller's callback. The constructor reads all settings
 * from the provider, and the web view's load events drive a progress bar through a Reactive
 * subject.
 */
using AppCore.Interfaces;
using Com.Android.DeskClock;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using ReactiveUI;
using PeldeTia;
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using UserDialogs = Acr.UserDialogs.UserDialogs;
using static System.String;
using ContentPage = Xamarin.Forms.ContentPage;
using Content = Xamarin.Forms.View;

namespace EventsApp.Views
{
    public class WebBrowserRedirectionLoginProviderPage : ContentPage
    {
        /// <summary>
        /// The provider is held weakly, so the provider property returns null once the target has
        /// been collected.
        /// </summary>
        readonly WeakReference<IWebBrowserRedirectionLoginProvider> _providerReference;
        Action<IUserIdentity, Exception> callbackWithToken;
        readonly String authenticationUrl;
        readonly String registrationUrl;
        readonly String pageTitle;
        readonly String providerName;
        readonly String callbackUrlAuthenticationRegEx;
        readonly String callbackUrlRegistrationRegEx;
        readonly String registrationPageTitle;
        readonly String tokenParameterName;

        Boolean isRegistration;
        
        HybridWebView webview;

        IWebBrowserRedirectionLoginProvider provider
        {
            get
            {
                IWebBrowserRedirectionLoginProvider provider=null;
                _providerReference.TryGetTarget(out provider);
                return provider;
            }
        }

        /// <summary>
        /// Throws ArgumentException naming the key when the key is missing and fail is true.
        /// Otherwise it returns whatever the lookup left in the out value. Calls that omit fail
        /// treat the key as required.
        /// </summary>
        string getConfig(string configKey, Boolean fail = true)
        {
            string valor="";
            if (!provider.Configuration.TryGetValue(configKey, out valor) && fail)
                throw new ArgumentException("configuration key not found", configKey);
            return valor;
        }


        

        /// <summary>
        /// The registration flag picks which URL, title and callback pattern are used for the
        /// page's whole life.
        /// </summary>
        public WebBrowserRedirectionLoginProviderPage(IWebBrowserRedirectionLoginProvider provider, Action<IUserIdentity, Exception> callbackWithToken, Boolean registration = false)
        {
            var colorSvc = App.MainContext.ResolveModule(typeof(IColorModule)) as IColorModule;
            isRegistration = registration;
            this.BackgroundColor = colorSvc.GetColor(ColorTheme.AlternativeBackgroundColor);
                _providerReference = new WeakReference<IWebBrowserRedirectionLoginProvider>(provider);
                this.callbackWithToken = callbackWithToken;
                this.authenticationUrl = getConfig("authenticationUrl",true);
                this.pageTitle = getConfig("authenticationPageTitle",false);

                providerName = getConfig("providerName",true);
                this.callbackUrlAuthenticationRegEx = getConfig("callbackUrlAuthentication");
                // Registration keys are only read, and only required, when the provider can
                // register. Otherwise they stay unset.
                if(provider.CanRegister)
                {
                    this.registrationUrl = getConfig("registrationUrl");
                    this.registrationPageTitle = getConfig("registrationPageTitle",false);
                    this.callbackUrlRegistrationRegEx = getConfig("callbackUrlRegistration");
                }
                this.tokenParameterName = getConfig("tokenParameterName");

            // The close button pops the modal without invoking the callback.
            this.ToolbarItems.Add(new ToolbarItem
            {
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-times}}", 25, colorSvc.GetColor(ColorTheme.SecondaryColor), "", FontAttributes.None),
                Command = ReactiveCommand.Create<Task>(()=>Close())
            });

            NavigationPage.SetIconColor(this, colorSvc.GetColor(ColorTheme.SecondaryColor));

            webview = new HybridWebView
            {
                OpenExternalUrl = true,
                BaseUrl = isRegistration ? registrationUrl : authenticationUrl,
                OpenUrlCommand = ReactiveCommand.CreateFromTask<string>(OnTokenReceived)
            };

            // Both patterns are registered with the web view. OnTokenReceived matches only against
            // the pattern for the current mode.
            webview.AddRegisteredUrl(callbackUrlAuthenticationRegEx);
            if (!IsNullOrEmpty(callbackUrlRegistrationRegEx))
                webview.AddRegisteredUrl(callbackUrlRegistrationRegEx);
            var loadingSubj = new System.Reactive.Subjects.Subject<bool>();

            this.Title = isRegistration ? registrationPageTitle : pageTitle;

            this.Content = new Grid();

            var progress = new SAIndeterminateProgressBar
            {
                Color = colorSvc.GetColor(ColorTheme.PrimaryColor),
                IsAnimating = true,
                IsVisible=true,
                HeightRequest = 5,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            (this.Content as Grid).Children.Add(webview);
            (this.Content as Grid).Children.Add(progress);

            webview.OnStartLoad += () => loadingSubj.OnNext(true);
            webview.OnFinishLoad += () => loadingSubj.OnNext(false);

            // True is shown at once, while false waits 500 ms. Switch drops a pending false if
            // true arrives first. For example, a finish at 0 ms followed by a new start at 200 ms
            // never hides the bar. DistinctUntilChanged skips repeats, and ObserveOn uses the
            // context captured during construction, so the bar is updated there.
            loadingSubj
                .Select(loading => (loading) ? Observable.Return(true) : Observable.Return(false).Delay(TimeSpan.FromMilliseconds(500)))
                .Switch()
                .DistinctUntilChanged()
                .ObserveOn(SynchronizationContext.Current)
                .Subscribe(loading=> 
                {
                    progress.IsVisible = progress.IsAnimating = loading; 
                });
            
            // Seeds a true value so the bar shows before the first OnStartLoad.
            loadingSubj.OnNext(true);
        }

        async Task OnTokenReceived(string url)
        {
            // The tokenParameterName setting must name a group in this pattern.
            Match m = Regex.Match(url, isRegistration ? callbackUrlRegistrationRegEx : callbackUrlAuthenticationRegEx);
            if (m.Success)
            {
                // A group name the pattern lacks yields an unsuccessful group, so the token
                // becomes an empty string.
                var tokenValue = m.Groups[tokenParameterName]?.Value;

                // The loading dialog stays up until the using block ends, which covers the awaited
                // provisioning or token transformation.
                using (UserDialogs.Instance.Loading())
                {

                    try
                    {
                        // Providers that can provision build the identity themselves. All others
                        // go through AppAuthModule, keyed by the configured provider name.
                        if (provider is IUserIdentityProvisioningEnabledProvider)
                        {
                            var userIdentity =
                                await ((IUserIdentityProvisioningEnabledProvider)provider)
                                .ProvisionUserIdentity(App.MainContext, tokenValue);
                            // A null identity triggers no callback, so the page stays open.
                            if (userIdentity != null)
                            {
                                // Marshalled to the main thread because InvokeCallBack navigates.
                                Device.BeginInvokeOnMainThread(async () =>await InvokeCallBack(userIdentity, null));
                            }

                        } else
                        {
                            var AuthSvc = App.MainContext.ResolveModule(typeof(EventsApp.Core.AppAuthModule)) as EventsApp.Core.AppAuthModule;
                            var userIdentity = await AuthSvc.TransformToken(providerName, tokenValue);
                            if (userIdentity != null)
                                Device.BeginInvokeOnMainThread(async () => await InvokeCallBack(userIdentity, null));
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // Any failure reaches the caller as a null identity together with the
                        // exception.
                        Device.BeginInvokeOnMainThread(async () => await InvokeCallBack(null, ex));
                    }
                }
            }
        }


        /// <summary>
        /// The modal is popped before the callback runs, so the caller sees the page already gone.
        /// The reference is cleared afterwards.
        /// </summary>
        async Task InvokeCallBack(IUserIdentity userIdentity, Exception ex)
        {
            await Close();
            callbackWithToken(userIdentity, ex);
            callbackWithToken = null;
        }

        async Task Close()
        {
            // Pops the top modal of the application's main page, which requires this page to have
            // been pushed modally.
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Stops the provider's loader once this page is visible.
            provider.StopLoader();          
            
        }
    }
}
