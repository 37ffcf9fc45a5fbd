/*
 * Gives the app a token-based login and a JSON REST client on top of a single lazily built
 * HttpClient. Login and CheckLogin post to or query the auth endpoints, then save the returned
 * token and user identity in the persistence module and mirror both into the app context. Send,
 * PostFile and PostFiles resolve URLs against Context.EntryPoint, attach the stored token, and
 * wrap every reply in a RestResponse. Context must be assigned before the first request, because
 * URL building and identity updates read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AppCore.Interfaces;

using AppCore.Logging;

namespace AppCore.TokenAuthModule
{

    public class TokenAuthModule : IAppAuthModule, IAppModule, IRestAppModule
    {

        /// <summary>
        /// Persistence key under which the serialized current identity is stored.
        /// </summary>
        const String UserIdentityKey = "userid";

        /// <summary>
        /// Both are Lazy, so the handler factory runs on the first request rather than during
        /// construction; buildDefaultHandler therefore sees Context as it is at that moment.
        /// </summary>
        private Lazy<HttpClient> client;
        private Lazy<System.Net.Http.HttpClientHandler> clientHandler;
        private IPersistenceAppModule dict;
        private IJsonSerializer serializer;
        /// <summary>
        /// Optional factory resolved from the context; when it is null the built-in handler is
        /// used.
        /// </summary>
        private IHttpClientHandlerFactory hfac;

        public bool UseMd5Password { get; set; } = true;

        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Key used both in the persistence store and in the context item bag for the auth token.
        /// </summary>
        private static string TOKEN = "usertoken";
        /// <summary>
        /// In-memory cache of the token; null means the store has not been read yet.
        /// </summary>
        private string _tokenBackStore;
        /// <summary>
        /// Sentinel for "no user": CurrentUserIdentity compares against this exact instance by
        /// reference and reports it as null.
        /// </summary>
        public static IUserIdentity GuestIdentity = new UserIdentity() { UserIdentifier = "GUEST" };
        /// <summary>
        /// Cached identity, loaded from persistence on first read of CurrentUserIdentity.
        /// </summary>
        private IUserIdentity _backstoredIdentity;

        public String MD5(String stringToConvert)
        {
            return Helpers.Security.MD5GenerateHash(stringToConvert);
        }

        private ILog logger = LogProvider.GetLogger("TokenAuthModule");

        /// <summary>
        /// Only the resolved handler factory is taken from the context argument; the Context
        /// property is not assigned here.
        /// </summary>
        public TokenAuthModule(IAppCoreContext context, IJsonSerializer serializer, IPersistenceAppModule pers)
        {
            this.hfac = context.ResolveModule(typeof(IHttpClientHandlerFactory)) as IHttpClientHandlerFactory;
            this.serializer = serializer;
            this.dict = pers;
            initialize(buildDefaultHandler);
        }

        /// <summary>
        /// Picks the handler: a factory-built one if available, otherwise a plain handler that
        /// enables gzip and deflate where the platform supports them.
        /// </summary>
        protected virtual System.Net.Http.HttpClientHandler buildDefaultHandler()
        {
            if (hfac != null)
            {
                return hfac.Create(Context, this);
            }
            var httpClientHandler = new System.Net.Http.HttpClientHandler
            {
                UseCookies = Defaults.EnableCookies
            };
            if (httpClientHandler.SupportsAutomaticDecompression)
            {
                httpClientHandler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            }
            return httpClientHandler;
        }

        /// <summary>
        /// Authenticate a Client
        /// </summary>
        /// <param name="client"></param>
        public virtual void AuthenticateClient(HttpClient client)
        {
            // Locks on the client so that two threads cannot interleave the remove-then-add of the
            // header on the shared default headers.
            lock (client)
            {
                // Removing first keeps exactly one X-AUTH value, because Add would otherwise
                // append a second one.
                client.DefaultRequestHeaders.Remove("X-AUTH");
                client.DefaultRequestHeaders.Add("X-AUTH", this.ReadToken());
            }
        }

        /// <summary>
        /// Initialize the client
        /// </summary>
        /// <param name="httpClientHandlerFactory"></param>
        protected virtual void initialize(Func<HttpClientHandler> httpClientHandlerFactory)
        {
            // ExecutionAndPublication makes concurrent first callers share one handler and one
            // HttpClient, each built once.
            this.clientHandler = new Lazy<System.Net.Http.HttpClientHandler>(httpClientHandlerFactory);
            this.client = new Lazy<HttpClient>(() =>
            {
                var handler = this.clientHandler.Value;
                // Cookies are turned off here even if the factory enabled them, so session state
                // travels only through the token header.
                handler.UseCookies = false;
                var httpClient = new HttpClient(handler);

                if (!String.IsNullOrEmpty("application/json"))
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("UTF-8"));
                }

                return httpClient;
            }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        protected virtual String prepareUrl(String url)
        {
            if (!url.StartsWith("/", StringComparison.Ordinal))
            {
                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri validatedUri))
                {
                    if (validatedUri.IsAbsoluteUri)
                    {
                        return url;
                    }
                }
                else
                {
                    // Reached only when the string is neither a valid relative nor a valid
                    // absolute URI.
                    throw new ArgumentException($"{url} non è un url corretto");
                }
            }
            return this.Context.EntryPoint.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        public virtual string ReadToken()
        {
            // Reads the store only while the cache is null; once a token has been written, even
            // "", the store is not consulted again.
            this._tokenBackStore = this._tokenBackStore ?? this.dict.Get(TOKEN);
            // Keeps the context item in sync with the token on every read.
            this.Context?.SetItem(TOKEN, this._tokenBackStore);
            return this._tokenBackStore;
        }

        public virtual void WriteToken(string token)
        {
            // Null is normalised to "" so the cache counts as loaded and the stored value is never
            // null.
            this._tokenBackStore = token ?? "";
            this.Context?.SetItem(TOKEN, this._tokenBackStore);
            this.dict.Set(TOKEN, this._tokenBackStore);
        }

        /// <summary>
        /// Builds one JSON request, sends it through the shared client and converts the reply; any
        /// exception is turned into a RestResponse instead of being thrown.
        /// </summary>
        public virtual async Task<RestResponse> Send(string url, HttpMethod method, String body, IDictionary<string, string> additionalHeaders, Encoding encoding)
        {
            try
            {
                url = this.prepareUrl(url);
                logger.Debug(() => $"[{method}]{url}");
                HttpRequestMessage message = new HttpRequestMessage(method, url);
                if (additionalHeaders != null)
                {
                    foreach (var hdr in additionalHeaders)
                    {
                        message.Headers.Add(hdr.Key, hdr.Value);
                    }
                }
                // Runs after the caller's headers are added, so the Bearer header it sets replaces
                // any Authorization value the caller passed.
                this.AuthenticateRequest(message);
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // GET requests carry no body; for other methods a null body means no content is
                // attached at all.
                if (method != HttpMethod.Get)
                {
                    if (body != null)
                    {
                        StringContent content = new StringContent(body, encoding ?? Encoding.UTF8, "application/json");
                        message.Content = content;
                    }
                    logger.Trace(() => $"[{method}]body: {body?.Length ?? 0} chars");
                }

                // ResponseContentRead buffers the whole body before returning, so MakeRestResponse
                // can read it as a string.
                HttpResponseMessage response = await this.client.Value.SendAsync(message, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                return await this.MakeRestResponse(response);
            }
            catch (WebException wex)
            {
                // For a WebException the response body is read back, decoded with the given
                // encoding or UTF-8, and wrapped with the exception's status value.
                logger.Warn(() => $"[{method}]{url}: {wex.Status} - {wex}");
                try
                {
                    using (var stream = wex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8))
                    {
                        return await MakeRestResponse(new HttpResponseMessage((System.Net.HttpStatusCode)wex.Status)
                        {
                            Content = new StringContent(reader.ReadToEnd(), (encoding ?? Encoding.UTF8))
                        });
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(() => $"[{method}]{url}: {ex}");
                    // If reading the error body fails, the same status is reported with empty
                    // content.
                    return await MakeRestResponse(new HttpResponseMessage((System.Net.HttpStatusCode)wex.Status)
                    {
                        Content = new StringContent("", (encoding ?? Encoding.UTF8))
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(() => $"[{method}]{url}: {ex}");
                // Any other failure is reported with StatusCode -1, which no HTTP reply produces,
                // so callers can tell transport errors from server replies.
                return new RestResponse()
                {
                    Success = false,
                    Exception = ex,
                    Content = "",
                    StatusCode = -1
                };
            }
        }

        /// <summary>
        /// Copies from the stream's current position to its end in 16 KiB chunks and returns the
        /// bytes; a stream already at its end yields an empty array.
        /// </summary>
        public virtual byte[] ReadStreamFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public virtual async Task<RestResponse> PostFile(string url, string fileName, Stream fileContent)
        {
            url = this.prepareUrl(url);

            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url);

            // Rewinds so the whole file is sent even if the stream was read before; this requires
            // a seekable stream.
            fileContent.Position = 0;

            // The token goes in an X-AUTH header here, not in the Bearer header that Send uses.
            message.Headers.Add("X-AUTH", this.ReadToken());

            MultipartFormDataContent multiPartContent = new MultipartFormDataContent();
            ByteArrayContent fileMultiPartContent = new ByteArrayContent(ReadStreamFully(fileContent));
            // The file is sent as a single multipart part named "file", with fileName as its file
            // name.
            multiPartContent.Add(fileMultiPartContent, "file", fileName);
            message.Content = multiPartContent;

            HttpResponseMessage response = await this.client.Value.SendAsync(message, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            return await this.MakeRestResponse(response);
        }

        public virtual async Task<RestResponse> PostFiles(string url, string[] fileNameArray, Stream[] fileContentArray)
        {
            // Name and stream arrays are paired by index, so their lengths must match.
            if (fileNameArray.Count() != fileContentArray.Count())
                throw new Exception("I due array devono avere le stesse dimensioni");

            url = this.prepareUrl(url);
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url);

            message.Headers.Add("X-AUTH", this.ReadToken());

            MultipartFormDataContent multiPartContent = new MultipartFormDataContent();

            // Each stream is rewound and buffered in turn; every part shares the form name "file"
            // and differs only by file name. Empty arrays send a multipart body with no parts.
            for (var i = 0; i < fileContentArray.Count(); i++)
            {
                fileContentArray[i].Position = 0;
                ByteArrayContent fileMultiPartContent = new ByteArrayContent(ReadStreamFully(fileContentArray[i]));
                multiPartContent.Add(fileMultiPartContent, "file", fileNameArray[i]);
            }

            message.Content = multiPartContent;

            HttpResponseMessage response = await this.client.Value.SendAsync(message, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            return await this.MakeRestResponse(response);
        }

        /// <summary>
        /// Success comes from IsSuccessStatusCode, and StatusCode is the enum's numeric value
        /// (NotFound gives 404). Exception is always filled with the reason phrase, so callers must
        /// test Success rather than checking Exception for null.
        /// </summary>
        protected virtual async Task<RestResponse> MakeRestResponse(HttpResponseMessage respmessage)
        {
            RestResponse ret = new RestResponse()
            {
                Content = await respmessage.Content?.ReadAsStringAsync(),
                Exception = new Exception(respmessage.ReasonPhrase),
                StatusCode = respmessage.StatusCode.GetHashCode(),
                Success = respmessage.IsSuccessStatusCode
            };
            return ret;
        }


        public class UserIdentity : IUserIdentity
        {
            public string UserIdentifier { get; set; }
            public string UserName { get; set; }
            public string[] Claims { get; set; }

            public string[] GetClaims() { return Claims; }
        }

        /// <summary>
        /// Returns the new identity when both the HTTP call and the server's own Success flag are
        /// true; in every other case it logs and returns null.
        /// </summary>
        public virtual async Task<IUserIdentity> Login(string username, string password, Boolean remember)
        {
            // With UseMd5Password set, which is the default, the server receives the MD5 hash of
            // the password instead of the password itself.
            var md5password = this.UseMd5Password ? this.MD5(password) : password;

            if (this.UseMd5Password)
                logger.Info(() => "Richiedo login per utente " + username + " con password md5");
            else
                logger.Info(() => "Richiedo login per utente " + username + " con password PLAIN");

            var result = await this.Post("/auth/", new Dictionary<string, object>() { { "username", username }, { "password", md5password }, { "remember", remember } }, null, null);

            if (result.Success)
            {
                var resp = serializer.Deserialize<AuthResponse>(result.Content);
                if (resp.Success)
                {
                    // The token is written before the identity is set, so both are stored before
                    // the method returns.
                    this.WriteToken(resp.UserToken);
                    this.CurrentUserIdentity = new UserIdentity()
                    {
                        UserIdentifier = resp.CorrelationId,
                        UserName = resp.UserName,
                        Claims = resp.Claims
                    };
                    return this.CurrentUserIdentity;
                }
                else
                {
                    // Server-side errors are joined with ", " into a single log line.
                    logger.Warn(() => "Login: " + resp.Errors.Aggregate((str1, str2) => str1 + ", " + str2));
                }
            }
            else
            {
                logger.Warn(() => $"Login: {result.Exception}");
            }
            return null;
        }

        /// <summary>
        /// The identity is kept as serialized text in the persistence store under UserIdentityKey.
        /// </summary>
        protected virtual void storeUserIdentity(IUserIdentity userIdentity)
        {
            var userSerialized = serializer.Serialize(userIdentity);
            dict.Set(UserIdentityKey, userSerialized);
        }

        /// <summary>
        /// A missing or empty entry, or one that deserializes to null, yields the guest sentinel
        /// rather than null.
        /// </summary>
        protected virtual IUserIdentity deserializeUserIdentity()
        {
            var serializedUserIdentity = dict.Get(UserIdentityKey);
            if (!String.IsNullOrEmpty(serializedUserIdentity))
            {
                logger.Trace(() => $"User: {serializedUserIdentity}");
                var ret = serializer.Deserialize<UserIdentity>(serializedUserIdentity);
                return ret ?? GuestIdentity;
            }
            return GuestIdentity;
        }

        /// <summary>
        /// The getter loads lazily, turns the guest sentinel into null and pushes the result into
        /// Context.UserIdentity on every read.
        /// </summary>
        protected virtual IUserIdentity CurrentUserIdentity
        {
            get
            {
                this._backstoredIdentity = this._backstoredIdentity ?? deserializeUserIdentity();
                var i = this._backstoredIdentity;
                if (i == GuestIdentity) i = null;
                Context.UserIdentity = i;
                return i;
            }
            set
            {
                // Null is cached as the guest sentinel so the getter does not reload it from the
                // store, while the value itself is what gets persisted and placed in the context.
                this._backstoredIdentity = value ?? GuestIdentity;
                storeUserIdentity(value);
                Context.UserIdentity = value;
            }
        }

        /// <summary>
        /// When offline, no request is made and the cached identity is returned.
        /// </summary>
        public virtual async Task<IUserIdentity> CheckLogin(bool performOnlineValidation)
        {
            var conn = await Context.ResolveModule<ILocalMachineAppModule>().CheckConnectivity();
            if (conn != ConnectivityStatus.Offline)
            {
                // A successful validation refreshes both the token and the identity from the
                // server's reply.
                var result = await this.Get("/validate/", null, null);
                if (result.Success)
                {
                    var resp = serializer.Deserialize<AuthResponse>(result.Content);
                    this.WriteToken(resp.UserToken);
                    this.CurrentUserIdentity = new UserIdentity()
                    {
                        UserIdentifier = resp.CorrelationId,
                        UserName = resp.UserName,
                        Claims = resp.Claims
                    };
                }
                else if (result.StatusCode == 401)
                {
                    // Only a 401 clears the identity; the stored token is kept. Other failures
                    // leave the current identity unchanged.
                    this.CurrentUserIdentity = null;
                }
            }

            return this.CurrentUserIdentity;
        }

        public virtual void Logout()
        {
            // Writing "" rather than null keeps the token cache marked as loaded, so later reads
            // do not fall back to an older stored value.
            this.WriteToken("");
            this.CurrentUserIdentity = null;
        }

        /// <summary>
        /// Body of the /auth/ and /validate/ replies; CorrelationId becomes the user identifier.
        /// </summary>
        public class AuthResponse
        {
            public String CorrelationId { get; set; }
            public String UserName { get; set; }
            public String UserToken { get; set; }
            public String[] Claims { get; set; }
            public Boolean Success { get; set; }
            public String[] Errors { get; set; }
        }

        /// <summary>
        /// Adds the stored token to the request as a bearer authorization header.
        /// </summary>
        /// <param name="message">The message to authenticate.</param>
        public virtual void AuthenticateRequest(HttpRequestMessage message)
        {
            // Uses ReadToken, so the header value comes from the cache, or from the persistence
            // store on the first call.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ReadToken());
            return;
        }
    }
}
