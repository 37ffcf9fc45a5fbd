/*
 * Drives a browser-redirect sign-in against MindSphere and turns its result into an identity from
 * the app's own identity service. The constructor fills Configuration with the authorize URL and a
 * redirect-matching regex, and BeginLoginProcess pushes a modal page built from this provider and
 * the caller's callback. ProvisionUserIdentity then takes the authorization code through two
 * posts: first to the MindSphere token endpoint, then to the identity service's transform
 * endpoint. The JWT and refresh token from the second post are stored before the auth module
 * rechecks the login. RefreshToken renews through the identity service, and all requests share one
 * static HttpClient created on first use.
 */
using AppCore.Interfaces;
using AppCore.TokenAuthModule;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.Views;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EventsApp.LoginProviders
{
    public class SA4MSLoginProvider : IWebBrowserRedirectionLoginProvider, IUserIdentityProvisioningEnabledProvider
    {
        /// <summary>
        /// Shared by every instance and set lazily by getClient; once set it is reused, so the
        /// handler built from the first context serves all later calls.
        /// </summary>
        public static HttpClient client;

        /// <summary>
        /// Set by BeginLoginProcess and disposed by StopLoader, which nulls it so that a second
        /// call does nothing.
        /// </summary>
        IDisposable loaderAnimationDisposable;

        public static string AppTenant
        {
            get
            {
                return Globals.SA4MS_AppTenant;
            }
        }
        public static string AppInternalName
        {
            get
            {
                return Globals.SA4MS_AppInternalName;
            }
        }
        public static string ClientId
        {
            get
            {
                return Globals.SA4MS_ClientId;
            }
        }
        public static string ClientSecret
        {
            get
            {
                return Globals.SA4MS_ClientSecret;
            }
        }
        public static string Region
        {
            get
            {
                return Globals.SA4MS_Region;
            }
        }

        public static string prepareLoginUrl(string userTenant)
        {
            return $"{Globals.MindsphereUrl}oauth/authorize?login_hint={userTenant}&response_type=code&client_id={ClientId}&redirect_uri=https://{AppTenant}-{AppInternalName}.{Region}.mindsphere.io/login";
        }

        /// <summary>
        /// userTenant is not used here. For a redirect ending in /login?code=abc&amp;state=x, the
        /// named group code captures "abc", stopping at the first ampersand; the constructor sets
        /// tokenParameterName to the same name.
        /// </summary>
        public static string prepareLoginRedirectRegEx(string userTenant)
        {
            return $"(https://{AppTenant}-{AppInternalName}.{Region}.mindsphere.io/login\\?code=(?<code>[^&]*))";
        }


        /// <summary>
        /// Carries the same redirect_uri as the authorize URL, since an OAuth token request must
        /// repeat the redirect_uri under which the code was issued.
        /// </summary>
        public static string prepareOAUTHTokenUri()
        {
            return $"{Globals.MindsphereUrl}oauth/token?redirect_uri=https://" +
                $"{AppTenant}-{AppInternalName}.{Region}.mindsphere.io/login";
        }

        /// <summary>
        /// The property initializer runs before this body, so the dictionary already exists when
        /// these keys are written.
        /// </summary>
        public SA4MSLoginProvider(string userTenant)
        {
            Configuration["authenticationUrl"] = prepareLoginUrl(userTenant);
            Configuration["callbackUrlAuthentication"] = prepareLoginRedirectRegEx(userTenant);
            Configuration["authenticationPageTitle"] = "MINDSPHERE";
            Configuration["tokenParameterName"] = "code";
            Configuration["providerName"] = "sa4ms";
        }

        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
        
        /// <summary>
        /// Returns the cached client when there is one; otherwise it builds a client from a handler
        /// that skips the token-expiration check and has cookies off. Passing true makes disposing
        /// the client dispose the handler too.
        /// </summary>
        private HttpClient getClient(IAppCoreContext context)
        {
            if (client != null) return client;

            // The cast uses as, so a factory that is not an IExtendedClientHandlerFactory yields
            // null and the call throws NullReferenceException.
            HttpClientHandler handler = (context.ResolveModule<IHttpClientHandlerFactory>() as IExtendedClientHandlerFactory).CreateWithoutTokenExpirationCheck(context);
            handler.UseCookies = false;
            var retorno = new HttpClient(handler, true);
            return client = retorno;
        }


        /// <summary>
        /// This provider offers no registration, takes no username or password, and cannot change
        /// passwords; sign-in happens only through the web page.
        /// </summary>
        public bool CanRegister
        {
            get { return false; }
        }

        public bool AcceptCredentials
        {
            get { return false; }
        }

        public bool CanChangePassword
        {
            get { return false; }
        }

        public string Type
        {
            get { return "web"; }
        }

        public void StopLoader()
        {
            if (loaderAnimationDisposable != null)
            {
                loaderAnimationDisposable.Dispose();
                loaderAnimationDisposable = null;
            }
        }

        /// <summary>
        /// usernameFromApp and passwordFromApp are ignored, in line with AcceptCredentials being
        /// false. Any exception thrown while the page is built or pushed goes to callbackWithToken
        /// with a null identity instead of propagating.
        /// </summary>
        public void BeginLoginProcess(IAppCoreContext context,
            IDisposable loaderAnimationDisposable,
            string usernameFromApp,
            string passwordFromApp,
            Action<IUserIdentity, Exception> callbackWithToken)
        {
            try
            {
                var colorModule = (context.ResolveModule(typeof(IColorModule)) as IColorModule);

                // Stored before the page is created so that StopLoader can dispose it later.
                this.loaderAnimationDisposable = loaderAnimationDisposable;

                WebBrowserRedirectionLoginProviderPage Login = new WebBrowserRedirectionLoginProviderPage(this, callbackWithToken, false);

                MainNavigationPage LoginPage = null;
                // The page is wrapped in a navigation page colored from the theme and pushed
                // modally over the current main page; the returned task is not awaited.
                Application.Current.MainPage.Navigation.PushModalAsync(LoginPage = new MainNavigationPage(Login)
                {
                    BarBackgroundColor = colorModule.GetColor(ColorTheme.BackgroundColor),
                    BarTextColor = colorModule.GetColor(ColorTheme.PrimaryColor),
                    BackgroundColor = colorModule.GetColor(ColorTheme.AlternativeBackgroundColor)
                });

                NavigationPage.SetIconColor(LoginPage, colorModule.GetColor(ColorTheme.SecondaryColor));
            }
            catch (Exception ex)
            {
                callbackWithToken(null, ex);
            }
        }

        public void BeginRegistrationProcess(IAppCoreContext context, Action<bool, IUserIdentity, Exception> callback)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Any HTTP or JSON error in either step propagates to the caller as an exception.
        /// </summary>
        public async Task<IUserIdentity> ProvisionUserIdentity(IAppCoreContext context, string code)
        {
            JObject accessTokenResponse = await MSAuthorizationCodeToAccessToken(context, code);

            IUserIdentity op = await MSAccessTokenToSAIdentity(context, accessTokenResponse);

            return op;
        }

        /// <summary>
        /// Forwards the three MindSphere token fields as form data, sending a missing field as an
        /// empty string. The response status is not checked: the body is parsed as JSON, and only a
        /// missing or empty access_token raises the exception.
        /// </summary>
        private async Task<IUserIdentity> MSAccessTokenToSAIdentity(IAppCoreContext context, JObject accessTokenResponse)
        {
            HttpClient client = getClient(context);

            List<KeyValuePair<string, string>> paramsList = new List<KeyValuePair<string, string>>();
            paramsList.Add(new KeyValuePair<string, string>("access_token", accessTokenResponse["access_token"]?.ToString() ?? ""));
            paramsList.Add(new KeyValuePair<string, string>("refresh_token", accessTokenResponse["refresh_token"]?.ToString() ?? ""));
            paramsList.Add(new KeyValuePair<string, string>("expires_in", accessTokenResponse["expires_in"]?.ToString() ?? ""));

            HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, Globals.IdentityUrl + "connect/transform?provider=sa4ms");
            msg.Content = new FormUrlEncodedContent(paramsList);
            HttpResponseMessage response = await client.SendAsync(msg);

            string st = await response.Content.ReadAsStringAsync();

            var responseParsed = JObject.Parse(st);

            // If the registered IAppAuthModule is not a TokenAuthModule, authModule is null and
            // the CheckLogin call below throws NullReferenceException.
            var authModule = context.ResolveModule<IAppAuthModule>() as TokenAuthModule;

            var jwt = responseParsed["access_token"]?.ToString();

            if (string.IsNullOrEmpty(jwt)) throw new Exception("Something goes wrong while trying to validate your account");


            // The JWT is stored before CheckLogin(true) is awaited, and the identity CheckLogin
            // returns becomes this method's result.
            context.ResolveModule<LoginProviderManager>().StoreJWTToken(jwt, responseParsed["refresh_token"]?.ToString());
            

            IUserIdentity op = await authModule.CheckLogin(true);

            return op;
        }

        /// <summary>
        /// Uses the identity service's own client id and secret with the refresh_token grant, not
        /// the MindSphere credentials. Success returns true; failure surfaces only as an exception,
        /// never as false.
        /// </summary>
        public async Task<bool> RefreshToken(IAppCoreContext context, string rt)
        {
            HttpClient client = getClient(context);

            List<KeyValuePair<string, string>> paramsList = new List<KeyValuePair<string, string>>();
            paramsList.Add(new KeyValuePair<string, string>("refresh_token", rt));
            paramsList.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            paramsList.Add(new KeyValuePair<string, string>("client_id", Globals.SAIDENTITY_ClientId));
            paramsList.Add(new KeyValuePair<string, string>("client_secret", Globals.SAIDENTITY_ClientSecret));

            HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, Globals.IdentityUrl + "connect/token");
            msg.Content = new FormUrlEncodedContent(paramsList);
            HttpResponseMessage response = await client.SendAsync(msg);

            string st = await response.Content.ReadAsStringAsync();

            var responseParsed = JObject.Parse(st);

            var jwt = responseParsed["access_token"]?.ToString();

            if (string.IsNullOrEmpty(jwt)) throw new Exception("Something goes wrong while trying to validate your account");

            // The new access token is written before the refresh token is replaced. If the
            // response has no refresh_token, null is stored under "jwt:refresh_token". The cached
            // expiry is cleared, so the next check reads it from the new token.
            context.ResolveModule<LoginProviderManager>().StoreJWTToken(jwt, responseParsed["refresh_token"]?.ToString());

            return true;
        }

        /// <summary>
        /// Performs an authorization_code grant with the code and app tenant in the form body. The
        /// client id and secret go in a Basic header as base64 of "id:secret", so id "c" and secret
        /// "s" give "Yzpz". The parsed JSON is returned whole whatever the status code.
        /// </summary>
        private async Task<JObject> MSAuthorizationCodeToAccessToken(IAppCoreContext context, string code)
        {
            string url = prepareOAUTHTokenUri();

            HttpClient client = getClient(context);

            List<KeyValuePair<string, string>> paramsList = new List<KeyValuePair<string, string>>();
            paramsList.Add(new KeyValuePair<string, string>("code", code));
            paramsList.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
            paramsList.Add(new KeyValuePair<string, string>("tenant", AppTenant));

            HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, prepareOAUTHTokenUri());
            msg.Content = new FormUrlEncodedContent(paramsList);
            byte[] stredJWTAuthecateTokenBase64 = ASCIIEncoding.ASCII.GetBytes($"{ClientId}:{ClientSecret}");
            msg.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(stredJWTAuthecateTokenBase64));
            HttpResponseMessage response = await client.SendAsync(msg);

            string st = await response.Content.ReadAsStringAsync();
            var responseParsed = JObject.Parse(st);

            return responseParsed;
        }
    }
}
