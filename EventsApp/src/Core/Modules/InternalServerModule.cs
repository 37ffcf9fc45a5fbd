/*
 * Runs a loopback HTTP server that hosts the app stylesheet, fonts and downloaded web content
 * while the app is in the foreground, and rewrites HTML so it links that stylesheet. Each switch
 * to foreground starts a server run; Switch disposes the previous run on every change, which
 * cancels its token and stops that server. If binding fails, the shared port is raised and the run
 * retried, and RootUri follows that port, so HTML injected later points at the live server.
 */
using AppCore.Interfaces;
using EventsApp.Core.Handler;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Modules.InternalServer;
using EventsWS.Models;
using AppCore.Logging;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using System;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Log;
using Unosquare.Labs.EmbedIO.Modules;
using Unosquare.Swan;

namespace EventsApp.Core.Modules
{
    public class InternalServerModule : IAppModule
    {
        ILog log = LogProvider.For<InternalServerModule>();

        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Shared across instances and raised after each bind failure, so RootUri always reflects
        /// the last port tried.
        /// </summary>
        static int s_port = Globals.InternalServerPort;

        static string s_rootUri = "http://127.0.0.1:";

        public static string RootUri
        {
            get { return $"{s_rootUri}{s_port}"; }
        }

        IWebModule[] modules;
        AppCoreContentsModule contentModule;

        public InternalServerModule(IApplicationStatusModule appStatus, IAppContentModule content, IFontOpener fo,
                IColorModule cm)
        {
            // The same module instances are registered on every new server, so contentModule's RAM
            // cache survives restarts.
            modules = new IWebModule[] {
                new CorsModule("*", "*", "*"),
                new CSSHelperModule(fo, cm),
                contentModule = new AppCoreContentsModule(content)
            };

            // DistinctUntilChanged ignores repeated values; Switch drops the old run when the flag
            // changes, e.g. true to false swaps the server for Never, cancelling it.
            appStatus.Foreground
                .DistinctUntilChanged()
                .Select(ForegroundChanged)
                .Switch()
                .Subscribe();
        }


        private IObservable<Unit> ForegroundChanged(Boolean foreground)
        {
            return foreground ? runServer() : Observable.Never<Unit>();
        }

        /// <summary>
        /// Picks where to add the stylesheet link: just after "&lt;head&gt;", else at "&lt;/head",
        /// else after the "&lt;html" tag's closing "&gt;" with a full head block, else at
        /// "&lt;body" with an html wrapper, else the whole text is wrapped in a new document. E.g.
        /// "&lt;body&gt;x&lt;/body&gt;" gets "&lt;html lang="en"&gt;&lt;head&gt;…&lt;/head&gt;" in
        /// front and "&lt;/html&gt;" appended.
        /// </summary>
        public static string InjectAppCss(string html)
        {
            string ret = html;
            int insert = html.IndexOf("<head>", StringComparison.InvariantCultureIgnoreCase);
            bool isFull = false;
            bool isHtml = false;

            // 6 is the length of "<head>", so the link lands right after the tag.
            if (insert >= 0)
                insert += 6;

            if (insert < 0)
                insert = html.IndexOf("</head", StringComparison.InvariantCultureIgnoreCase);

            if (insert < 0)
            {
                insert = html.IndexOf("<html", StringComparison.InvariantCultureIgnoreCase);

                if (insert >= 0)
                {
                    insert = html.IndexOf(">", insert, StringComparison.InvariantCultureIgnoreCase);

                    if (insert >= 0)
                    {
                        insert++;

                        isFull = true;
                    }
                }
            }

            if (insert < 0)
            {
                insert = html.IndexOf("<body", StringComparison.InvariantCultureIgnoreCase);
                if (insert >= 0)
                {
                    isFull = true;
                    isHtml = true;
                }

                // Any input reaching this block gets a full head block, even when no body tag is
                // found.
                isFull = true;
            }

            if (insert < 0)
            {
                insert = 0;

                ret = $@"
<html lang=""en"">
<head>
    <meta name=""viewport"" content=""width=device-width, user-scalable=no, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0"">
    <link rel=""stylesheet"" type=""text/css"" href=""{RootUri}/appstyle.css"">
</head>
<body>
{ret}
</body>
</html>";
            }
            else
            {
                string insertString = $@"<link rel=""stylesheet"" type=""text/css"" href=""{RootUri}/appstyle.css"">";

                if (isFull)
                {
                    insertString = $@"<head>
                        <meta name=""viewport"" content=""width=device-width, user-scalable=no, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0"">
                        <link rel=""stylesheet"" type=""text/css"" href=""{RootUri}/appstyle.css"">
                    </head>";
                }

                if (isHtml)
                {
                    insertString = $@"<html lang=""en"">" + insertString;
                }

                ret = ret.Insert(insert, insertString);

                if (isHtml)
                {
                    ret += "</html>";
                }
            }

            return ret;
        }


        public void ClearRamCache()
        {
            contentModule.ClearRamCache();
        }

        private IObservable<Unit> runServer()
        {
            return Observable.FromAsync(runServerAsync);
        }

        /// <summary>
        /// A SocketException on start raises the shared port and retries with a new WebServer,
        /// recursing until one binds or another exception escapes.
        /// </summary>
        private async Task<Unit> runServerAsync(CancellationToken ct)
        {
            try
            {
                var server = new WebServer(RootUri, RoutingStrategy.Regex);
                foreach (var module in modules)
                {
                    server.RegisterModule(module);
                }

                await server.RunAsync(ct);

                return Unit.Default;
            }
            catch (SocketException ex)
            {
                s_port++;
                log.Warn(() => ex.Message + $" ... retrying with {RootUri}");
                return await runServerAsync(ct);
            }
        }
    }
}
