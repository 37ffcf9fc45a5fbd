/*
 * Signs the user in against an OpenID Connect identity server using the authorization-code flow,
 * and renews tokens with the refresh-token grant. The constructor and BeginLoginProcess fill
 * Configuration with the authorize URL and a pattern that matches the redirect carrying the code.
 * BeginLoginProcess then shows a modal WebBrowserRedirectionLoginProviderPage built around this
 * provider. ProvisionUserIdentity exchanges the code at the token endpoint, hands the tokens to
 * LoginProviderManager and asks the auth module for the resulting user. RefreshToken posts to the
 * same endpoint and stores the new pair the same way; both calls share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.Views;
using Nostromo.Interfaces;
using Xamarin.Forms;
using AppCore.Interfaces;
using Newtonsoft.Json.Linq;
using Nostromo.Helpers;
using SQLite;
using EntitiesEngine.interfaces;
using EntitiesEngine.models;
using NLog;
using ReactiveUI;

namespace EventsApp.LoginProviders
{
    public class SAIdentityLoginProvider : IWebBrowserRedirectionLoginProvider, ILoginProvider, IUserIdentityProvisioningEnabledProvider, IRefreshTokenEnabledProvider
    {
        /// <summary>
        /// Shared by every instance and created lazily by getClient on first use, so the handler
        /// settings chosen there apply for the life of the process.
        /// </summary>
        static public System.Net.Http.HttpClient client = null;

        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();

        private IDisposable loaderAnimationDisposable;



        private ILogger logger = LogManager.GetCurrentClassLogger();

        public SAIdentityLoginProvider() : base()
        {
            // authenticationUrl is rebuilt on every BeginLoginProcess call, so the nonce created
            // here is replaced before a login attempt uses it.
            Configuration["authenticationUrl"] = prepareLoginUrl();
            Configuration["callbackUrlAuthentication"] = prepareLoginRedirectRegEx();
            Configuration["authenticationPageTitle"] = "SolveRio Identity";
            Configuration["tokenParameterName"] = "code";
            Configuration["providerName"] = "saidentity";
        }

        /// <summary>
        /// The handler comes from the registered factory's CreateWithoutTokenExpirationCheck with
        /// cookies turned off. Passing true lets the HttpClient dispose the handler along with
        /// itself.
        /// </summary>
        private System.Net.Http.HttpClient getClient(IAppCoreContext context)
        {
            if (client == null)
            {
                var baseHandler =
                (context.ResolveModule<IHttpClientHandlerFactory>() as IExtendedClientHandlerFactory).CreateWithoutTokenExpirationCheck(context);
                baseHandler.UseCookies = false;

                client = new HttpClient(
                    baseHandler, true);

            }
            return client;
        }


        public bool CanRegister { get { return false; } }
        public bool AcceptCredentials { get { return false; } }
        public bool CanChangePassword { get { return false; } }
        public string Type { get { return "web"; } }
        /// <summary>
        /// Disposes the loader handed to BeginLoginProcess once and clears it, so later calls do
        /// nothing.
        /// </summary>
        public void StopLoader()
        {
            if (loaderAnimationDisposable != null)
                loaderAnimationDisposable.Dispose();
            loaderAnimationDisposable = null;
        }

        public static string prepareLoginUrl()
        {
            // Each call appends a fresh nonce, a Guid in "N" format (32 hex digits, no hyphens).
            // It requests the openid, profile and offline_access scopes with response_type=code.
            return Globals.IdentityUrl + "connect/authorize?client_id=" + Globals.SAIDENTITY_ClientId + "&scope=openid%20profile%20offline_access&response_type=code&redirect_uri=" + Globals.SAIDENTITY_RedirectUri + "&nonce=" + Guid.NewGuid().ToString("N");
        }

        public static string prepareLoginRedirectRegEx()
        {
            // Escapes the dots of the redirect URI and captures the code query value in the named
            // group code, stopping at the next ampersand. For a redirect of app.cb/x the pattern
            // becomes (app\.cb/x\?.*code=(?<code>[^&]*).*).
            return "(" + Globals.SAIDENTITY_RedirectUri.Replace(".", @"\.") + @"\?.*code=(?<code>[^&]*).*)";
        }


        public void BeginLoginProcess(IAppCoreContext context, IDisposable loaderAnimationDisposable, string usernameFromApp, string passwordFromApp, Action<IUserIdentity, Exception> callbackWithToken)
        {
            try
            {
                Configuration["authenticationUrl"] = prepareLoginUrl();
                IColorModule colorModule = context.ResolveModule(typeof(IColorModule)) as IColorModule;
                this.loaderAnimationDisposable = loaderAnimationDisposable;
                WebBrowserRedirectionLoginProviderPage page = new WebBrowserRedirectionLoginProviderPage(this, callbackWithToken);
                Page navpage = null;
                // PushModalAsync is not awaited, so the method returns before the page is shown.
                // Only exceptions raised while building and starting the push reach the catch and
                // the callback.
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

            // Registration is not offered here, matching CanRegister returning false.
            throw new NotSupportedException();
        }


        public Task<IUserIdentity> ProvisionUserIdentity(IAppCoreContext context, string code)
        {
            return SAIdentityToUserIdentity(context, code);
        }

        /// <summary>
        /// Exchanges the authorization code for tokens. A reply without access_token raises an
        /// exception, while a missing refresh_token is stored as null.
        /// </summary>
        async Task<IUserIdentity> SAIdentityToUserIdentity(IAppCoreContext context, string code)
        {

            string url = Globals.IdentityUrl + "connect/token";
            var client = getClient(context);

            var values = new List<KeyValuePair<string, string>>();
            values.Add(new KeyValuePair<string, string>("code", code));
            values.Add(new KeyValuePair<string, string>("client_id", Globals.SAIDENTITY_ClientId));
            values.Add(new KeyValuePair<string, string>("client_secret", Globals.SAIDENTITY_ClientSecret));
            values.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
            values.Add(new KeyValuePair<string, string>("redirect_uri", Globals.SAIDENTITY_RedirectUri));

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(values)
            };
            var response = await client.SendAsync(request);
            var reply = await response.Content.ReadAsStringAsync();


            var j = JObject.Parse(reply);
            var access_token = j["access_token"]?.ToString();
            if (String.IsNullOrEmpty(access_token))
                throw new Exception("Something goes wrong while trying to validate your account");

            // Tokens are stored before CheckLogin runs; a null user from CheckLogin is turned into
            // an exception.
            context.ResolveModule<LoginProviderManager>().StoreJWTToken(access_token, j["refresh_token"]?.ToString());

            var appAuthModule = context.ResolveModule<IAppAuthModule>();
            var user = await appAuthModule.CheckLogin(true);
            if (user == null)
                throw new Exception("Something goes wrong while trying to sign you in");


            return user;
        }



        /// <summary>
        /// Network errors from SendAsync pass to the caller untouched. Only a reply that cannot be
        /// parsed, or that lacks access_token, is logged with the HTTP status and rethrown.
        /// LoginProviderManager.refreshToken catches either case and reports false.
        /// </summary>
        public async Task<bool> RefreshToken(IAppCoreContext context, string rt)
        {
            var client = getClient(context);
            var values = new List<KeyValuePair<string, string>>();
            values.Add(new KeyValuePair<string, string>("refresh_token", rt));
            values.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            values.Add(new KeyValuePair<string, string>("client_id", Globals.SAIDENTITY_ClientId));
            values.Add(new KeyValuePair<string, string>("client_secret", Globals.SAIDENTITY_ClientSecret));
            var request = new HttpRequestMessage(HttpMethod.Post, Globals.IdentityUrl + "connect/token")
            {
                Content = new FormUrlEncodedContent(values)
            };
            var response = await client.SendAsync(request);
            var reply = await response.Content.ReadAsStringAsync();

            try
            {
                var j = JObject.Parse(reply);
                var access_token = j["access_token"]?.ToString();
                if (String.IsNullOrEmpty(access_token))
                    throw new Exception("Something goes wrong while trying to validate your account");

                context.ResolveModule<LoginProviderManager>().StoreJWTToken(access_token, j["refresh_token"]?.ToString());
            }
            catch (Exception ex)
            {
                logger.Error("something goes wrong trying to parse the token reply, status: " + response.StatusCode);
                throw ex;
            }
            return true;

        }

        /// <summary>
        /// Matches by prefix on the identity server URL. LoginProviderManager calls this only with
        /// a non-empty issuer, and StartsWith would throw on null.
        /// </summary>
        public bool CanHandleRefreshFor(string issuer)
        {
            return issuer.StartsWith(Globals.IdentityUrl);
        }
    }
}
