/*
 * Builds the native Android HTTP handlers used by the app's HTTP clients. Every handler adds API
 * version, core version and client headers to each request, and turns on gzip and deflate
 * decompression when supported. Depending on the factory method, a handler may also authenticate
 * requests through the auth module. When a Bearer request comes back 401 or 403, it refreshes the
 * token through the login provider manager and resends once. A single static semaphore makes
 * refreshes take turns across all handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Xamarin.Forms;
using EventsApp.Core;
using AppCore.Interfaces;
using ModernHttpClient;
using System.Threading;
using System.Runtime.ExceptionServices;
using static Nostromo.Permissions;
using EventsApp.Core.Interfaces;
using System.Net.Http.Headers;
using static EventsApp.Core.Globals;
using static AppCore.IAppCoreContextExtensions;
using AppCore;

[assembly: Dependency(typeof(EventsApp.Droid.HttpClientHandlerFactory))]
namespace EventsApp.Droid
{
  public class HttpClientHandlerFactory : IHttpClientHandlerFactory, IExtendedClientHandlerFactory
  {
    public IAppCoreContext Context { get; set; }
    /// <summary>
    /// Copied into each new handler's DisableCaching when the handler is created, so a later change
    /// affects only handlers created afterwards.
    /// </summary>
    public static Boolean DisableNativeCaching { get; set; } = false;
    public HttpClientHandler Create(IAppCoreContext context, IAppModule module)
    {
      return create(context);
    }

    public HttpClientHandler CreateAuthenticated(IAppCoreContext context)
    {
      return create(context, context.ResolveModule<IAppAuthModule>());
    }

    public HttpClientHandler CreateWithoutTokenExpirationCheck(IAppCoreContext context)
    {
      // Passes no login provider manager, so these handlers neither authenticate requests nor
      // refresh tokens.
      return create(context, null, false);
    }

    private HttpClientHandler create(IAppCoreContext context, IAppAuthModule auth = null, Boolean check = true)
    {
      var handler = new SAHandlerDroid(check ? context.ResolveModule<EventsApp.LoginProviders.LoginProviderManager>() : null, auth) { DisableCaching = DisableNativeCaching };
      if (handler.SupportsAutomaticDecompression)
      {
        handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
      }
      return handler;
    }

    private class SAHandlerDroid : NativeMessageHandler
    {
      readonly EventsApp.LoginProviders.LoginProviderManager pm;
      readonly IAppAuthModule authModule;
      public SAHandlerDroid(EventsApp.LoginProviders.LoginProviderManager pm, IAppAuthModule authModule = null)
      {
        this.pm = pm;
        this.authModule = authModule;
        Timeout = TimeSpan.FromSeconds(60);
      }

      protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
      {
        request.Headers.Add("SA-API-VERSION", EventsApp.Core.Globals.APIVersion);
        request.Headers.Add("SA-CORE-VERSION", EventsApp.Core.Globals.SACoreVersion);
        request.Headers.Add("SA-CLIENT", "Android");

        // Both are needed here. Create resolves the manager but no auth module, so its requests
        // are not authenticated up front.
        if (pm != null && authModule != null)
        {
          authModule.AuthenticateRequest(request);
        }


        var response = await base.SendAsync(request, cancellationToken);

        if (pm == null) { return response; }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
					// Only requests that already carry a Bearer Authorization header are refreshed
					// and retried.
					if (request.Headers.Where(c => c.Key == "Authorization").Select(c => c.Value).Any(c => c.Any(p => p.StartsWith("Bearer"))))
					{
            // Concurrent 401 and 403 responses wait here and each calls RefreshToken in turn.
            await sem.WaitAsync();
            Boolean retry = false;
            try
            {
              retry = await pm.RefreshToken();
              if (retry)
              {
                if (authModule != null)
                  authModule.AuthenticateRequest(request);
                else
                {
                  // Without an auth module, the header is rebuilt from the freshly read access
                  // token, replacing the old value.
                  request.Headers.Remove("Authorization");
                  request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {pm.ReadAccessToken()}");
                }
              }
            }
            finally
            {
              sem.Release();
            }
            // The second response is returned as it is, even if it is again 401 or 403.
            if (retry)
              response = await base.SendAsync(request, cancellationToken);
          }
        }

        return response;
      }

      static readonly SemaphoreSlim sem = new SemaphoreSlim(1);

    }
  }
}
