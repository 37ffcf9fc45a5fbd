/*
 * Keeps one SignalR connection to the realtime hub and opens or closes it as the app becomes
 * active or inactive and as the user token changes. The constructor builds the connection. It then
 * merges the lifecycle flags pushed by OnStart, OnPause and OnResume with token changes into a
 * connect or disconnect stream, where each new value cancels the previous job. A per-connection
 * semaphore keeps connect and stop from overlapping. Successful connects and automatic reconnects
 * are published on onHubConnected, which OnConnected filters for callers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using AppCore.Interfaces;
using EventsApp.Core.Interfaces;
using Microsoft.AspNetCore.SignalR.Client;
using ModernHttpClient;
using AppCore.Logging;

namespace Hubs
{
    public class SignalrHubModule : IAppModule
    {
        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Names accepted by the indexer; only "RealtimeHub" maps to a connection and any other
        /// name throws NotSupportedException.
        /// </summary>
        public static string[] HubProxies { get; set; } = new[] { "RealtimeHub" };

        private ILog logger = LogProvider.For<SignalrHubModule>();
        /// <summary>
        /// Static, so every instance and connection shares these cookies; the message handler
        /// factory assigns the container to each handler.
        /// </summary>
        private static CookieContainer cookieContainer = new CookieContainer();
        private static NativeCookieHandler nch = new NativeCookieHandler();

        /// <summary>
        /// True on start and resume, false on pause. The constructor's pipeline turns these values
        /// into connect or disconnect jobs. Nothing is replayed, so no connection is attempted
        /// before the first push.
        /// </summary>
        private ISubject<bool> appActiveSubject = new Subject<bool>();

        private bool _appActive;

        HubConnection hubConnectionRealtime;

        /// <summary>
        /// Each connection gets a single-slot semaphore, created lazily on first use.
        /// </summary>
        private ConcurrentDictionary<HubConnection, SemaphoreSlim> semaphores = new ConcurrentDictionary<HubConnection, SemaphoreSlim>();

        /// <summary>
        /// Fed by connectWithRetryAsync after a successful start and by the Reconnected handler.
        /// </summary>
        ISubject<HubConnection> onHubConnected = new Subject<HubConnection>();
        private IExtendedClientHandlerFactory chFactory;

        public void OnStart()
        {
            foreach(var hc in HubProxies.Select(s => this[s]).ToArray())
            {
                logger.Info($"{hc} proxy registered");
            }

            foreach(var proxiedModuleType in HubProxiesAutoInstance)
            {
                Context.ResolveModule(proxiedModuleType);
            }

            // notify our hub clients
            appActiveSubject.OnNext(true);
            _appActive = true;
        }

        public void OnPause()
        {
            _appActive = false;
            appActiveSubject.OnNext(false);
        }

        public void OnResume()
        {
            _appActive = true;
            appActiveSubject.OnNext(true);
        }

        /// <summary>
        /// Wait and release both go through GetOrAdd, so they always use the same semaphore for a
        /// connection; each wait must be paired with exactly one release.
        /// </summary>
        private Task waitLockFor(HubConnection connection) =>
             semaphores.GetOrAdd(connection, c => { return new SemaphoreSlim(1, 1); }).WaitAsync();

        private void releaseLockFor(HubConnection connection) =>
            semaphores.GetOrAdd(connection, c => { return new SemaphoreSlim(1, 1); }).Release();

        /// <summary>
        /// Emits Unit on every connect or reconnect of the named hub. An unsupported name already
        /// throws from the indexer check below, before anything subscribes.
        /// </summary>
        public IObservable<Unit> OnConnected(string connection)
        {
            var result = onHubConnected.Where(c =>
            {
                if (connection == "RealtimeHub")
                    return c == hubConnectionRealtime;
                throw new NotSupportedException();
            })
            .Select(_ => Unit.Default);


            // emit instance if already connected
            if (this[connection].State == HubConnectionState.Connected)
            {
                // The state is checked when OnConnected is called, so a caller that subscribes
                // later still gets this immediate value.
                return result.StartWith(Unit.Default);
            }

            return result;
        }

        static public Type[] HubProxiesAutoInstance { get; set; } = new Type[] { typeof(AppPagesModule.ChatModule), typeof(AppPagesModule.NotificationModule) };

        public HubConnection this[string hubProxy]
        {
            get
            {
                if (hubProxy == "RealtimeHub")
                    return hubConnectionRealtime;
                throw new NotSupportedException();
            }
        }

        public SignalrHubModule(IAppCoreContext context, IHttpClientHandlerFactory chFactory)
        {
            // The cast yields null if the factory does not implement the extended interface.
            this.chFactory = chFactory as IExtendedClientHandlerFactory;
            // The connection must exist before the pipeline below, which reads
            // hubConnectionRealtime.
            createSignalrClients(context);

            // Example: a pause pushes false, giving Return(false); a resume pushes true and
            // switches to the token stream, which emits true while a non-empty token is stored.
            // DistinctUntilChanged means replacing one non-empty token with another causes no
            // reconnect.
            var connect = this.appActiveSubject
                .Select(onC =>
                {
                    if (!onC)
                        return Observable.Return(false);
                    return context
                    .OnItemChanged("usertoken")
                        .Select(x => !String.IsNullOrEmpty(x as string));
                })
                .Switch()
                .DistinctUntilChanged()
                .Publish()
                .RefCount();


            // Each flag starts an async job. Switch disposes the previous job, cancelling its
            // token, so a retry loop still running when the app pauses returns false.
            connect.Select(dobC =>
            {
                return Observable.FromAsync(async (ct) =>
                {
                    if (dobC)
                    {
                        var success = await connectWithRetryAsync(hubConnectionRealtime, ct);
                        return success;
                    }
                    else
                    {
                        // do disconnect
                        if (hubConnectionRealtime.State != HubConnectionState.Disconnected)
                        {
                            try
                            {
                                await waitLockFor(hubConnectionRealtime);
                                await hubConnectionRealtime.StopAsync(ct);
                            }
                            catch (Exception ex)
                            {
                                logger.Warn("[hubConnectionChat] Error disconnecting, maybe it was already disconnected (?) - " + ex);
                            }
                            finally
                            {
                                releaseLockFor(hubConnectionRealtime);
                            }
                        }
                    }
                    return true;
                });
            })
                .Switch()
                .Subscribe();



            foreach (var hc in HubProxies.Select(s => this[s]).ToArray())
            {
                logger.Info($"{hc} proxy registered");
            }

            // Each listed type must implement ISignalRHubInstance. These modules receive this
            // module before any connection is attempted.
            foreach (var proxiedModuleType in HubProxiesAutoInstance)
            {
                (context.ResolveModule(proxiedModuleType) as ISignalRHubInstance).Init(this);
            }
        }

        private void createSignalrClients(IAppCoreContext context)
        {
            hubConnectionRealtime = new HubConnectionBuilder()
                .WithUrl($"{context.EntryPoint.TrimEnd('/')}/signalr/realtime", (options) =>
                {
                    // The token is read again from the context on each connection attempt, so a
                    // token change takes effect at the next start.
                    options.AccessTokenProvider = async () => { return (context.GetItem("usertoken") as string); };
                    options.Cookies = cookieContainer;
                    options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                    // Skipping negotiation is only allowed when WebSockets is the sole transport,
                    // as set above.
                    options.SkipNegotiation = true;
                    options.Headers["x-hub-version"] = "2";
                    options.HttpMessageHandlerFactory = mh =>
                    {
                        // The supplied handler is reused if it is a NativeMessageHandler; either
                        // way it ends up with the shared cookie container.
                        var _hch = (mh as NativeMessageHandler) ?? new NativeMessageHandler(false, new TLSConfig(), nch, null);
                        _hch.CookieContainer = cookieContainer;
                        _hch.UseCookies = true;
                        return _hch;
                    };
                })
                .WithAutomaticReconnect()
                .Build();

            hubConnectionRealtime.Closed += HubConnectionRealtime_Closed;
            hubConnectionRealtime.Reconnected += HubConnectionRealtime_Reconnected;
            hubConnectionRealtime.Reconnecting += HubConnectionRealtime_Reconnecting;
        }

        #region Reconnection Methods

        /// <summary>
        /// Loops until connected or cancelled. The lock is held through each 5-second wait, so a
        /// disconnect job waits for that wait to end or be cancelled. A connection that is neither
        /// disconnected nor connected, for example mid-reconnect, is only polled, not restarted.
        /// </summary>
        public async Task<bool> connectWithRetryAsync(HubConnection connection, CancellationToken token)
        {
            // Make sure we gracefully handle canceled connection requests.
            while (true)
            {
                try
                {
                    await waitLockFor(connection);
                    if (connection.State == HubConnectionState.Disconnected)
                    {
                        await connection.StartAsync(token);
                    }

                    // If the state is neither started nor connected (for example mid-reconnect),
                    // the loop waits before checking again.
                    if (connection.State == HubConnectionState.Connected)
                    {
                        // notify our clients
                        onHubConnected.OnNext(connection);

                        return true;
                    }

                    await Task.Delay(5000, token);
                }
                catch when (token.IsCancellationRequested)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    logger.ErrorException("connectWithRetryAsync:" + ex.ToString(), ex);
                    // This delay ignores the token. A cancellation during it shows up on the next
                    // pass, when StartAsync or the delay throws.
                    await Task.Delay(5000);
                }
                finally
                {
                    releaseLockFor(connection);
                }
            }
        }


        private async Task HubConnectionRealtime_Reconnecting(Exception arg)
        {
            logger.ErrorException("HubConnection-Realtime Reconnecting", arg);
        }

        private async Task HubConnectionRealtime_Reconnected(string arg)
        {
            logger.Warn("HubConnection-Realtime Reconnected: " + arg);
            // Subscribers of OnConnected are notified after an automatic reconnect just as after
            // the first connect.
            onHubConnected.OnNext(hubConnectionRealtime);
        }

        /// <summary>
        /// Only logs. A new connect starts only when the connect stream emits true again, which
        /// needs a false first because of DistinctUntilChanged.
        /// </summary>
        private async Task HubConnectionRealtime_Closed(Exception arg)
        {
            logger.Warn("HubConnection-Realtime Closed");
        }

        #endregion Reconnection Methods
    }
}
