// Stand-in for EmbedIO 2.x (package EmbedIO, namespace Unosquare.Labs.EmbedIO): a small web
// server on System.Net.HttpListener. Each request goes to the registered modules in order; the
// first handler whose path (a regular expression) and verb match, and that returns true, answers
// it; unanswered requests get 404.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO.Constants;

namespace Unosquare.Labs.EmbedIO
{
    public interface IWebModule
    {
        string Name { get; }

        /// <summary>True when one of the module's handlers answered the request.</summary>
        Task<bool> HandleRequestAsync(IHttpContext context, CancellationToken ct);
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }

        IHttpResponse Response { get; }
    }

    public interface IHttpRequest
    {
        NameValueCollection QueryString { get; }

        NameValueCollection Headers { get; }

        string HttpMethod { get; }

        Uri Url { get; }
    }

    public interface IHttpResponse
    {
        string ContentType { get; set; }

        int StatusCode { get; set; }

        long ContentLength64 { get; set; }

        Stream OutputStream { get; }

        void AddHeader(string name, string value);
    }

    public static class HttpContextExtensions
    {
        /// <summary>The request header's value, or an empty string when the request has none.</summary>
        public static string RequestHeader(this IHttpContext context, string headerName)
        {
            return context.Request.Headers[headerName] ?? string.Empty;
        }

        public static string RequestPathCaseSensitive(this IHttpContext context)
        {
            return Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        }
    }

    public static class ModuleMap
    {
        /// <summary>The handler path that matches every request path.</summary>
        public const string AnyPath = "*";
    }

    public abstract class WebModuleBase : IWebModule
    {
        readonly List<(string path, HttpVerbs verb, Func<IHttpContext, CancellationToken, Task<bool>> handler)> handlers =
            new List<(string, HttpVerbs, Func<IHttpContext, CancellationToken, Task<bool>>)>();

        public abstract string Name { get; }

        /// <summary>Adds a handler; a null path, or ModuleMap.AnyPath, matches every path.</summary>
        public void AddHandler(string path, HttpVerbs verb, Func<IHttpContext, CancellationToken, Task<bool>> handler)
        {
            handlers.Add((path, verb, handler));
        }

        public async Task<bool> HandleRequestAsync(IHttpContext context, CancellationToken ct)
        {
            var path = context.RequestPathCaseSensitive();
            foreach (var (route, verb, handler) in handlers)
            {
                if (verb != HttpVerbs.Any && !string.Equals(verb.ToString(), context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (route != null && route != ModuleMap.AnyPath && !Regex.IsMatch(path, "^" + route + "$"))
                    continue;
                if (await handler(context, ct))
                    return true;
            }
            return false;
        }
    }

    public class WebServer : IDisposable
    {
        readonly string urlPrefix;
        readonly RoutingStrategy routingStrategy;
        readonly List<IWebModule> modules = new List<IWebModule>();
        readonly System.Net.HttpListener listener = new System.Net.HttpListener();

        public WebServer(string urlPrefix, RoutingStrategy routingStrategy = RoutingStrategy.Regex)
        {
            this.urlPrefix = urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/";
            // routingStrategy is stored but never read, so every route is matched as a regular
            // expression anchored at both ends whatever the caller passes, whereas EmbedIO routes
            // by the chosen strategy.
            this.routingStrategy = routingStrategy;
        }

        public void RegisterModule(IWebModule module)
        {
            modules.Add(module);
        }

        /// <summary>Serves until ct is cancelled; a prefix that can't be bound throws SocketException.</summary>
        public async Task RunAsync(CancellationToken ct = default)
        {
            listener.Prefixes.Add(urlPrefix);
            try
            {
                listener.Start();
            }
            catch (System.Net.HttpListenerException ex)
            {
                Unosquare.Swan.Terminal.Debug(ex.Message);
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            }

            using (ct.Register(() => listener.Stop()))
            {
                while (!ct.IsCancellationRequested)
                {
                    System.Net.HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    _ = HandleAsync(new HttpContext(context), ct);
                }
            }
            listener.Close();
        }

        async Task HandleAsync(HttpContext context, CancellationToken ct)
        {
            try
            {
                var handled = false;
                foreach (var module in modules)
                {
                    if (handled = await module.HandleRequestAsync(context, ct))
                        break;
                }
                if (!handled)
                    context.Response.StatusCode = 404;
            }
            catch (Exception ex)
            {
                Unosquare.Swan.Terminal.Debug($"{context.Request.Url}: {ex.Message}");
                try
                {
                    context.Response.StatusCode = 500;
                }
                catch (Exception)
                {
                    // Headers already sent.
                }
            }
            finally
            {
                try
                {
                    context.Inner.Response.Close();
                }
                catch (Exception)
                {
                    // The client has gone.
                }
            }
        }

        public void Dispose()
        {
            ((IDisposable)listener).Dispose();
        }
    }

    class HttpContext : IHttpContext, IHttpRequest, IHttpResponse
    {
        internal HttpContext(System.Net.HttpListenerContext inner)
        {
            Inner = inner;
        }

        internal System.Net.HttpListenerContext Inner { get; }

        public IHttpRequest Request => this;

        public IHttpResponse Response => this;

        public NameValueCollection QueryString => Inner.Request.QueryString;

        public NameValueCollection Headers => Inner.Request.Headers;

        public string HttpMethod => Inner.Request.HttpMethod;

        public Uri Url => Inner.Request.Url;

        public string ContentType
        {
            get => Inner.Response.ContentType;
            set => Inner.Response.ContentType = value;
        }

        public int StatusCode
        {
            get => Inner.Response.StatusCode;
            set => Inner.Response.StatusCode = value;
        }

        public long ContentLength64
        {
            get => Inner.Response.ContentLength64;
            set => Inner.Response.ContentLength64 = value;
        }

        public Stream OutputStream => Inner.Response.OutputStream;

        public void AddHeader(string name, string value) => Inner.Response.AddHeader(name, value);
    }
}

namespace Unosquare.Labs.EmbedIO.Constants
{
    public enum RoutingStrategy
    {
        Regex
    }
}

namespace Unosquare.Labs.EmbedIO
{
    /// <summary>
    /// Only three verbs exist here, while EmbedIO's HttpVerbs also has Delete, Head, Patch, Post
    /// and Put, so handlers can't be registered for those methods and such requests reach only Any
    /// handlers.
    /// </summary>
    public enum HttpVerbs
    {
        Any,
        Get,
        Options
    }
}

// Namespace the app imports without using a type from it.
namespace Unosquare.Labs.EmbedIO.Log
{
    internal static class NamespaceMarker { }
}
