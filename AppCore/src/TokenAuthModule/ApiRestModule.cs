/*
 * Sends JSON and multipart file requests through one shared, lazily built HttpClient and turns
 * each reply into a RestResponse. The constructor takes an optional handler factory and the API
 * key from the context, then initialize sets up the lazy handler and client, so nothing is created
 * until the first request. Every send path runs the url through prepareUrl, adds the X-AUTH header
 * with the key, sends with the full body buffered and hands the reply to MakeRestResponse. Send
 * catches failures and returns a response instead of throwing, while PostFile and PostFiles let
 * exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppCore.Interfaces;
using AppCore.Logging;

namespace AppCore.TokenAuthModule {
    public class ApiRestModule : IRestAppModule {

        /// <summary>
        /// Both lazies are assigned only by initialize. The client wraps the handler's Value and
        /// disposes it along with itself, because of the true argument.
        /// </summary>
        Lazy<HttpClient> client;
        Lazy<HttpClientHandler> clientHandler;
        IJsonSerializer serializer;
        /// <summary>
        /// Context item key under which the constructor looks up the API key string sent as X-AUTH.
        /// </summary>
        public const string APIKEY_CONTEXTKEY = "context.apikey";

        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Optional factory resolved from the context. When present it fully replaces the default
        /// handler built below.
        /// </summary>
        IHttpClientHandlerFactory hfac;
        /// <summary>
        /// Runs lazily on the client's first use, not in the constructor, so Context, which the
        /// constructor never assigns, must be set by then if a factory relies on it.
        /// </summary>
        HttpClientHandler buildDefaultHandler() {
            if (hfac != null)
                return hfac.Create(Context, this);

            var handler = new HttpClientHandler {
                UseCookies = Defaults.EnableCookies
            };
            // Enable automatic gzip/defalte decompression on supported platforms, but don't
            // require it (because it's not supported on all).
            if (handler.SupportsAutomaticDecompression) {
                // Set only when the platform reports support, so handlers without decompression
                // still work.
                handler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            }


            return handler;
        }
        private string ApiKey = string.Empty;
        private ILog logger = LogProvider.GetLogger("ApiRestModule");

        public ApiRestModule(
                IAppCoreContext context,
                IJsonSerializer serializer ) {

            this.hfac = context.ResolveModule(typeof(IHttpClientHandlerFactory)) as IHttpClientHandlerFactory;
            this.serializer = serializer;
            // The as cast yields null when the item is missing or is not a string.
            this.ApiKey = context.GetItem(APIKEY_CONTEXTKEY) as string;
            initialize(buildDefaultHandler);

        }

        /// <summary>
        /// Virtual so a subclass can supply another handler source. ExecutionAndPublication makes
        /// concurrent first calls build only one handler and one client.
        /// </summary>
        protected virtual void initialize(Func<HttpClientHandler> httpClientHandlerFactory) {

            clientHandler = new Lazy<HttpClientHandler>(httpClientHandlerFactory);

            client = new Lazy<HttpClient>(() => {
                var handler = clientHandler.Value;
                // Reassigned here, so it overrides whatever UseCookies value a factory-built
                // handler carried.
                handler.UseCookies = Defaults.EnableCookies;
                var cli = new HttpClient(handler, true);
                // Adds default headers sent with every request from this client: a JSON Accept and
                // a UTF-8 Accept-Charset.
                if (!string.IsNullOrEmpty("application/json")) {
                    cli.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    cli.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("UTF-8"));
                }
                return cli;
            }, LazyThreadSafetyMode.ExecutionAndPublication);

        }

        protected virtual string prepareUrl(string url) {
            if (!url.StartsWith("/", StringComparison.Ordinal)) {
                if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri u))
                    throw new ArgumentException($"{url} non è un url corretto");

                if (u.IsAbsoluteUri)
                    return url;
            }
            return $"{Context.EntryPoint.TrimEnd('/')}/{ url.TrimStart('/') }";
        }

        public virtual async Task<RestResponse> Send(string url,
                                            HttpMethod method,
                                            string body,
                                            IDictionary<string, string> additionalHeaders,
                                            Encoding encoding) {
            try {
                url = prepareUrl(url);
                logger.Debug(() => $"[{method}]{url}");
                HttpRequestMessage message = new HttpRequestMessage(method, url);

                // Removing before adding lets a caller's header replace an existing value rather
                // than add a second one.
                if (additionalHeaders != null) {
                    foreach (var header in additionalHeaders) {
                        message.Headers.Remove(header.Key);
                        message.Headers.Add(header.Key, header.Value);
                    }
                }


                // Applied after the caller's headers, so any X-AUTH passed in additionalHeaders is
                // replaced by the module key.
                message.Headers.Remove("X-AUTH");
                message.Headers.Add("X-AUTH", ApiKey);
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));


                // GET never carries a body. For other methods a null body means no content, and
                // the encoding defaults to UTF-8.
                if (method != HttpMethod.Get) {
                    if (body != null) {
                        var stringContent = new StringContent(body, encoding ?? Encoding.UTF8, "application/json");
                        message.Content = stringContent;
                    }
                    logger.Trace(() => $"[{method}]body:\r\n{body}");
                }


                // ResponseContentRead waits until the whole body is buffered before returning.
                // ConfigureAwait(false) avoids resuming on the caller's context.
                HttpResponseMessage respmessage = await client.Value.SendAsync(message, HttpCompletionOption.ResponseContentRead).ConfigureAwait(continueOnCapturedContext: false);
                return await MakeRestResponse(respmessage);


            }
            catch (WebException wex) {
                logger.Warn(() => $"[{method}]{url}: {wex.Status} - {wex}");
                // Get our returned content
                try {
                    // Rebuilds a response from the error body, casting the exception status to an
                    // HTTP status code. If reading fails, the inner catch returns the same status
                    // with empty content.
                    using (Stream stream = wex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8)) {
                        return await MakeRestResponse(new HttpResponseMessage((HttpStatusCode)wex.Status) { Content = new StringContent(reader.ReadToEnd(), encoding ?? Encoding.UTF8) });
                    }
                }
                catch (Exception ex) {
                    logger.Error(() => $"[{method}]{url}: {ex}");
                    return await MakeRestResponse(new HttpResponseMessage((HttpStatusCode)wex.Status) { Content = new StringContent("", encoding ?? Encoding.UTF8) });
                }
            }
            catch (Exception ex) {
                // Any other failure, including the ArgumentException from prepareUrl, becomes an
                // unsuccessful response with StatusCode -1 and the exception attached.
                logger.Error(() => $"[{method}]{url}: {ex}");
                return new RestResponse() { Success = false, Exception = ex, Content = "", StatusCode = -1 };
            }
        }

        /// <summary>
        /// Copies from the stream's current position to its end in 16 KB chunks and leaves the
        /// input open. An empty stream gives an empty array.
        /// </summary>
        public virtual byte[] ReadStreamFully(Stream input) {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream()) {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public virtual async Task<RestResponse> PostFile(string url, string fileName, Stream fileContent) {
            url = prepareUrl(url);
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url);

            // Rewinds so the whole stream is uploaded even if the caller has already read it. This
            // requires a seekable stream.
            fileContent.Position = 0;

            // No Accept header is added to the message here, so only the client's defaults apply.
            message.Headers.Add("X-AUTH", ApiKey);

            var content = new MultipartFormDataContent();
            var fileContent2 = new ByteArrayContent(ReadStreamFully(fileContent));
            content.Add(fileContent2, "file", fileName);
            message.Content = content;

            HttpResponseMessage respmessage = await client.Value.SendAsync(message, HttpCompletionOption.ResponseContentRead).ConfigureAwait(continueOnCapturedContext: false);
            return await MakeRestResponse(respmessage);

        }

        public virtual async Task<RestResponse> PostFiles(string url, string[] fileNameArray, Stream[] fileContentArray) {
            // Each stream is paired with the file name at the same index, so the two arrays must
            // have equal length.
            if (fileNameArray.Count() != fileContentArray.Count())
                throw new Exception("I due array devono avere le stesse dimensioni");


            url = prepareUrl(url);
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url);

            message.Headers.Add("X-AUTH", ApiKey);

            var content = new MultipartFormDataContent();
            for (int i = 0; i < fileContentArray.Count(); i++) {
                fileContentArray[i].Position = 0;
                var fileContent2 = new ByteArrayContent(ReadStreamFully(fileContentArray[i]));
                // Every part uses the same form field name "file", so the parts are told apart
                // only by their file names.
                content.Add(fileContent2, "file", fileNameArray[i]);
            }
            message.Content = content;

            HttpResponseMessage respmessage = await client.Value.SendAsync(message, HttpCompletionOption.ResponseContentRead).ConfigureAwait(continueOnCapturedContext: false);
            return await MakeRestResponse(respmessage);
        }

        protected virtual async Task<RestResponse> MakeRestResponse(HttpResponseMessage respmessage) {
            // StatusCode is the enum's hash, which for this enum is its numeric value, e.g.
            // NotFound gives 404. Exception always holds the reason phrase, even on success, so
            // Success is what marks failure.
            RestResponse rest = new RestResponse() {
                Content = await respmessage.Content?.ReadAsStringAsync(),
                Exception = new Exception(respmessage.ReasonPhrase),
                StatusCode = respmessage.StatusCode.GetHashCode(),
                Success = respmessage.IsSuccessStatusCode
            };
            return rest;
        }
    }
}
