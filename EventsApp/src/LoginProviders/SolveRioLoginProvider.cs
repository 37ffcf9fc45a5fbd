/*
 * Credential login provider: logs in through AppAuthModule with the username and password typed
 * into the app, and starts registration by navigating to the in-app registration route.
 */
using System;
using System.Collections.Generic;
using AppCore.Interfaces;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo.Interfaces;

namespace EventsApp.LoginProviders
{
    public class SolveRioLoginProvider : ILoginProvider
    {
        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();

        public string Type => "default";

        public bool CanRegister => true;

        public bool AcceptCredentials => true;

        public bool CanChangePassword => true;

        /// <summary>
        /// Declared async void, so results arrive only through the callback. The using block
        /// disposes the loader after the callback has run, on success and on failure alike.
        /// </summary>
        public async void BeginLoginProcess(IAppCoreContext context, IDisposable loaderAnimationDisposable, string usernameFromApp, string passwordFromApp, Action<IUserIdentity, Exception> callback)
        {
            using (loaderAnimationDisposable)
            {
                try
                {
                    var user = await context.ResolveModule<AppAuthModule>().Login(usernameFromApp, passwordFromApp);
                    callback(user, null);
                }
                catch (Exception ex)
                {
                    callback(null, ex);
                }
            }
        }

        public async void BeginRegistrationProcess(IAppCoreContext context, Action<bool, IUserIdentity, Exception> callback)
        {
            // Success is reported before navigation starts; the navigator is taken from the
            // context item NAVIGATOR.
            callback(true, null, null);
            await context.ResolveModule<NavigationPages>().NavigatePage("//registration", context.GetItem("NAVIGATOR") as IPageNavigator, null, null, "", null);
        }
    }
}
