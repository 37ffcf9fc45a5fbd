/*
 * Wraps an injected auth module with input cleanup, provider-token exchange and logout
 * housekeeping. TransformToken checks connectivity, posts the external provider token to a REST
 * endpoint, stores the returned access token in the token auth module, then validates the login
 * online through CheckLogin. Logout clears the stored privacy acceptances, logs out through the
 * wrapped module and clears the device's browser cache.
 */
using AppCore;
using AppCore.Interfaces;
using AppCore.TokenAuthModule;
using Nostromo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public class AppAuthModule : IAppModule
    {
        public IAppCoreContext Context { get; set; }

        public IAppAuthModule Auth { get; set; }

        private IPersistenceAppModule Pers { get; set; }

        private INotificationService _notification;
        /// <summary>
        /// Resolved from the default container on first access and cached in _notification
        /// afterwards.
        /// </summary>
        private INotificationService NotificationS => _notification ?? (_notification = Container.Default.Resolve<INotificationService>());


        public AppAuthModule(IAppAuthModule auth, IPersistenceAppModule pers, IAppCoreContext context)
        {
            Auth = auth;
            Pers = pers;
            Context = context;
        }

        public async Task<IUserIdentity> CheckLogin(bool performOnlineValidation = true)
        {
            var res = await Auth.CheckLogin(performOnlineValidation);
            return res;
        }


        public async Task<IUserIdentity> Login(string username, string password)
        {
            // Surrounding whitespace is removed from both values before they reach Auth; a null
            // username or password throws here.
            username = username.Trim();
            password = password.Trim();
            var res = await Auth.Login(username, password);
            return res;
        }

        public async Task<IUserIdentity> TransformToken(string providerName, string providerToken)
        {

            var rest = Context.ResolveModule<IRestAppModule>();
            var onlyLocal = await Context.ResolveModule<ILocalMachineAppModule>().CheckConnectivity();

            // The exchange runs only when the connectivity status differs from the enum's default
            // value; otherwise the step is skipped and the token already stored is checked below.
            if (onlyLocal != default(ConnectivityStatus))
            {
                var result = await rest.Post("/token/transform", new { providerName, providerToken });
                if (result.Success)
                {
                    // The response body is read as a dictionary and must hold an "access_token"
                    // entry, which is written into the auth module.
                    var response = result.ContentAs<Dictionary<string, object>>();
                    ((Auth as TokenAuthModule)).WriteToken(response["access_token"].ToString());
                }
                else
                {
                    // A failed post rethrows the result's exception, so CheckLogin is not reached.
                    throw result.Exception;
                }
            }

            // Online validation confirms the newly written token, or the stored one if the
            // exchange was skipped.
            var r = await CheckLogin(true);
            return r;
        }

        public void Logout()
        {
            Pers.SetObject<List<string>>("privacyaccepted", new List<string>());
            Auth.Logout();

            Container.Default
                .Resolve<IDeviceHelper>()
                .ClearBrowserCache();
        }
    }
}
