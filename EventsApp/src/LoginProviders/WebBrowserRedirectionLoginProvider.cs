/*
 * Generic web-browser login provider whose Configuration starts empty and is settable, so its
 * values come from whoever creates the provider. Login and registration each push a modal
 * WebBrowserRedirectionLoginProviderPage, wrapped in a MainNavigationPage themed from
 * IColorModule. Both hand the page this provider and a callback. StopLoader disposes the loader
 * animation kept from BeginLoginProcess.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Nostromo.Interfaces;
using AppCore.Interfaces;
using EventsApp.Views;
using EventsApp.Core;
using EventsApp.Core.Interfaces;

namespace EventsApp.LoginProviders
{
    public class WebBrowserRedirectionLoginProvider : IWebBrowserRedirectionLoginProvider, ILoginProvider
    {
        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();

        private IDisposable loaderAnimationDisposable;

        public bool CanRegister { get { return true; } }
        public bool AcceptCredentials { get { return false; } }
        public bool CanChangePassword { get { return false; } }
        public string Type { get { return "web"; } }
        public void StopLoader()
        {
            if (loaderAnimationDisposable != null)
                loaderAnimationDisposable.Dispose();
            loaderAnimationDisposable = null;
        }
        public void BeginLoginProcess(IAppCoreContext context, IDisposable loaderAnimationDisposable, string usernameFromApp, string passwordFromApp, Action<IUserIdentity, Exception> callbackWithToken)
        {
            try
            {
                IColorModule colorModule = context.ResolveModule(typeof(IColorModule)) as IColorModule;
                // The loader is kept instead of disposed here, so StopLoader can end it later.
                this.loaderAnimationDisposable = loaderAnimationDisposable;
                WebBrowserRedirectionLoginProviderPage page = new WebBrowserRedirectionLoginProviderPage(this, callbackWithToken);
                Page navpage = null;
                // The push is not awaited. The catch covers only errors thrown while building and
                // starting it, and those reach the callback with a null user.
                Application.Current.MainPage.Navigation.PushModalAsync(
                    navpage = new MainNavigationPage(page)
                    {
                        BarBackgroundColor = colorModule.GetColor(ColorTheme.BackgroundColor),
                        BarTextColor = colorModule.GetColor(ColorTheme.PrimaryColor),
                        BackgroundColor = colorModule.GetColor(ColorTheme.AlternativeBackgroundColor),
                    });
                NavigationPage.SetIconColor(navpage, colorModule.GetColor(ColorTheme.SecondaryColor));
            }
            catch (Exception ex)
            {
                callbackWithToken(null, ex);
            }
        }

        public void BeginRegistrationProcess(IAppCoreContext context, Action<bool, IUserIdentity, Exception> callback)
        {
            try
            {
                IColorModule colorModule = context.ResolveModule(typeof(IColorModule)) as IColorModule;
                // The third page argument, true, marks this as registration. The page's
                // user-and-error callback is mapped to the boolean form, which counts as success
                // only when a user arrived with no error.
                WebBrowserRedirectionLoginProviderPage page = new WebBrowserRedirectionLoginProviderPage(this, (u, ex) =>
                {
                    callback(u != null && ex == null, u, ex);
                }, true);
                // Unlike login, no loader is kept here and the navigation icon colour is not set.
                Application.Current.MainPage.Navigation.PushModalAsync(
                    new MainNavigationPage(page)
                    {
                        BarBackgroundColor = colorModule.GetColor(ColorTheme.BackgroundColor),
                        BarTextColor = colorModule.GetColor(ColorTheme.PrimaryColor),
                        BackgroundColor = colorModule.GetColor(ColorTheme.AlternativeBackgroundColor),
                    });
            }
            catch (Exception ex)
            {
                callback(false, null, ex);
            }
        }
    }
}
