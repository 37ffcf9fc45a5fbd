// Stand-in for the ModernHttpClient package (native HTTP stacks on Android/iOS): the handler hands
// requests on to the managed HttpClientHandler, with its per-request timeout, a shared cookie store
// and DisableCaching (requests ask for no cached answer).
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
        public NativeMessageHandler()
        {
        }

        public NativeMessageHandler(bool throwOnCaptiveNetwork, TLSConfig tlsConfig, NativeCookieHandler cookieHandler = null, IWebProxy proxy = null)
        {
            if (cookieHandler != null)
            {
                CookieContainer = cookieHandler.Cookies;
                UseCookies = true;
            }
            if (proxy != null)
            {
                Proxy = proxy;
                UseProxy = true;
            }
        }

        public bool DisableCaching { get; set; }

        public TimeSpan? Timeout { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (DisableCaching)
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            if (!Timeout.HasValue)
                return await base.SendAsync(request, cancellationToken);
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(Timeout.Value);
                return await base.SendAsync(request, cts.Token);
            }
        }
    }

    /// <summary>Cookies shared by every handler built with this cookie handler.</summary>
    public class NativeCookieHandler
    {
        internal CookieContainer Cookies { get; } = new CookieContainer();
    }

    /// <summary>TLS options of the native stacks; the managed handler keeps the platform defaults.</summary>
    public class TLSConfig
    {
    }
}
