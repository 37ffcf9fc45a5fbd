/*
 * Queues HTTP downloads, runs at most a set number at once and writes each response body into
 * storage from a downloads repository. PushDownload creates a job; pushDownloadJob starts or
 * queues it, and each started job's continuation frees a slot in the shared worker counter and
 * pulls the next queued job. A started job runs DownloadFileAsync on the thread pool: a
 * conditional GET, a body streamed in 4096-byte reads under timeouts, progress sent to the job,
 * then a commit, or an uncommit on failure. autoComplete sets the final status, completes the
 * job's task and runs registered callbacks in order.
 */
namespace CYTERIA.DownloadServiceRx
{
    using System;

    /// <summary>
    /// Ties one observer subscription to its ID so disposing it removes the subscription from the
    /// collector's seed.
    /// </summary>
    internal class SubscriptionToken<T> : DownloadServiceDisposable
    {
        public int ID { get; private set; }
        bool disposed;

        private DownloadServiceObserverCollector<T>.TokenSeed _subscriptionsSeed;
        private IObserver<T> _observer;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Dispose may run more than once; the flag limits detach to a single unsubscribe.
            if(!disposed)
            {
                disposed = true;

                detach();
            }
        }

        protected void detach()
        {

            this._observer = null;

            if (_subscriptionsSeed != null)
            {
                _subscriptionsSeed.Unsubscribe(this.ID);
                // Clearing the seed after unsubscribing makes any later detach a no-op.
                _subscriptionsSeed = null;
            }
        }

        /// <summary>
        /// Drops only the observer reference; the subscription ID stays registered with the seed.
        /// </summary>
        public void DetachObserver()
        {
            this._observer = null;
        }

        protected void init()
        {
        }

        public SubscriptionToken(DownloadServiceObserverCollector<T>.TokenSeed subscriptionsSeed, IObserver<T> observer, int id)
        {
            this._subscriptionsSeed = subscriptionsSeed;
            this._observer = observer;
            ID = id;
            init();
        }
    }
}

namespace CYTERIA
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using DownloadServiceRx;

    public class DownloadService
    {
        /// <summary>
        /// By default up to 4 jobs run at once; the client timeout default is 900000 ms (15
        /// minutes) for a whole transfer and the response timeout 15000 ms (15 seconds) for opening
        /// the body stream and for each read.
        /// </summary>
        public const int DEFAULT_CONCURRENT_JOBS = 4;
        public const int DEFAULT_CLIENT_TIMEOUT =  900000;
        public const int DEFAULT_RESPONSE_TIMEOUT = 15000;

        /// <summary>
        /// When false the stopwatch in DownloadFileAsync never starts, its elapsed time stays 0 and
        /// the whole-transfer check never fires; per-read timeouts still apply.
        /// </summary>
        public bool EnforceClientTimeout { get; set; } = true;

        IDownloadsRepository _storeService;
        HttpClient _currentClient;

        /// <summary>
        /// Shared worker counter, changed only through Interlocked; it can briefly exceed
        /// MaxConcurrentWorker while pushDownloadJob tests for a slot.
        /// </summary>
        int _concurrentWorkers;

        /// <summary>
        /// Runs on every request after the URL, method and If-Modified-Since are set, so it can add
        /// headers or override them.
        /// </summary>
        public Action<HttpRequestMessage> PrepareRequest { get; set; } = o => { };
        /// <summary>
        /// Pending jobs, guarded by locking the list itself.
        /// </summary>
        List<DownloadJob> _jobs = new List<DownloadJob>();

        public DownloadService(IDownloadsRepository storeSvc, int maxConcurrentWorker = DEFAULT_CONCURRENT_JOBS)
        {
            _storeService = storeSvc;
            DownloadJobPostProcess = dj => true;

            MaxConcurrentWorker = maxConcurrentWorker;

            ClientTimeout = TimeSpan.FromMilliseconds(DEFAULT_CLIENT_TIMEOUT);
            ResponseTimeout = TimeSpan.FromMilliseconds(DEFAULT_RESPONSE_TIMEOUT);

            // DefaultMessageHandlerFactory is static, so the first service sets it and later
            // services keep whatever is already there; assigning it before construction replaces
            // the default handler for services built after that.
            DefaultMessageHandlerFactory = DefaultMessageHandlerFactory ?? new Func<HttpMessageHandler>(() =>
            {
                HttpClientHandler ret = new HttpClientHandler();
                // Decompression is requested only where the handler supports it, for gzip and
                // deflate.
                if (ret.SupportsAutomaticDecompression)
                {
                    ret.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                return ret;
            });

            // The default initializer shares one client per service, so ClientTimeout is read only
            // when that client is first created; with DisposeClientEveryRequest each request gets
            // a new client.
            DefaultHttpClientInitializer = DefaultHttpClientInitializer ?? new HttpClientInitializerDelegate((handler, url, storagePath) =>
            {
                if(_currentClient == null || DisposeClientEveryRequest)
                {
                    _currentClient = new HttpClient(handler());
                    _currentClient.Timeout = ClientTimeout;
                }

                return _currentClient;
            }
            );

            // These two are the ones DownloadFileAsync calls; replacing them changes how handlers
            // and clients are built, while the Default properties keep the originals.
            MessageHandlerFactory = DefaultMessageHandlerFactory;
            HttpClientInitializer = DefaultHttpClientInitializer;
        }
        public TimeSpan ClientTimeout { get; set; }
        public TimeSpan ResponseTimeout { get; set; }

        public Func<DownloadJob, bool> DownloadJobPostProcess { get; set; }

        public Func<HttpMessageHandler> MessageHandlerFactory { get; set; }
        public static Func<HttpMessageHandler> DefaultMessageHandlerFactory { get; set; }

        public bool DisposeClientEveryRequest { get; set; }
        public delegate HttpClient HttpClientInitializerDelegate(Func<HttpMessageHandler> handler, string url, string storagePath);
        public HttpClientInitializerDelegate HttpClientInitializer { get; set; }
        public HttpClientInitializerDelegate DefaultHttpClientInitializer { get; set; }

        public int MaxConcurrentWorker { get; protected set; }

        /// <summary>
        /// Returns the job at once, whether it started or was queued; callers follow it through its
        /// Task, WhenCompleted or a status subscription.
        /// </summary>
        public DownloadJob PushDownload(string url, string storagePath, object stateObject = null, bool lifo = false, bool skipCache = false)
        {
            var job = new DownloadJob(this) { Url = url, StoragePath = storagePath, StateObject = stateObject, SkipCache = skipCache };

            return pushDownloadJob(job, lifo);
        }

        /// <summary>
        /// Returns the first uncancelled job, or null when the list is empty or holds only
        /// cancelled jobs; cancelled jobs met on the way are removed and completed through
        /// autoComplete so their tasks still finish.
        /// </summary>
        private DownloadJob dequeueJob()
        {
            lock (_jobs)
            {
                DownloadJob job = null;
                bool found = false;

                // Jobs are taken from the front of the list, so a lifo push inserted at index 0
                // comes out next and a normal, appended push comes out last.
                while (_jobs.Count > 0 && !found)
                {
                    job = _jobs.First();
                    _jobs.RemoveAt(0);

                    found |= !job.Cancelled;

                    if(job.Cancelled)
                    {
                        job.autoComplete();
                    }
                }

                if (!found) job = null;

                return job;
            }
        }

        private void enqueueJob(DownloadJob job, bool lifo)
        {
            lock (_jobs)
            {
                if (lifo)
                {
                    _jobs.Insert(0, job);
                }
                else 
                {
                    _jobs.Add(job);
                }
            }
        }

        /// <summary>
        /// A slot is claimed by incrementing first, so two threads cannot both take the last slot.
        /// Example with MaxConcurrentWorker 4 and 4 running: the counter goes to 5, is rolled back
        /// to 4, and since 4 is not below 4 the job is queued; when a running job ends, its
        /// continuation drops the counter to 3 and pushes the next dequeued job, which takes it
        /// back to 4. A null job, as dequeueJob returns for an empty queue, does nothing.
        /// </summary>
        protected DownloadJob pushDownloadJob(DownloadJob job, bool lifo)
        {

            if (job != null)
            {
                if (Interlocked.Increment(ref _concurrentWorkers) <= MaxConcurrentWorker)
                {
                    job.Task.ContinueWith(task =>
                    {
                        if (Interlocked.Decrement(ref _concurrentWorkers) < MaxConcurrentWorker)
                        {
                            // A dequeued job that again finds no slot is appended at the back,
                            // since lifo is passed as false.
                            this.pushDownloadJob(dequeueJob(), false);
                        }
                    }, TaskContinuationOptions.None);

                    job.start();
                }
                else
                {
                        // Rolls back the increment; if a worker finished meanwhile, the counter is
                        // now below the limit and the push is retried instead of queued.
                        if(Interlocked.Decrement(ref _concurrentWorkers) < MaxConcurrentWorker)
                        {
                            pushDownloadJob(job, lifo);
                        }
                        else
                        {
                            enqueueJob(job, lifo);
                        }

                }
            }

            return job;
        }

        /// <summary>
        /// Called by a started job, with the job itself as progress listener. Returns normally on
        /// success, 304, 503 or 502 and throws on other failures, leaving status handling to the
        /// caller.
        /// </summary>
        protected async Task DownloadFileAsync(string url, IObserver<double> progressListener, CancellationToken token, string storagePath, Action<HttpStatusCode> statusCodeCallback, DownloadJob dj)
        {
            var sv = new System.Diagnostics.Stopwatch();
            if(EnforceClientTimeout) sv.Start();

            var client = HttpClientInitializer(MessageHandlerFactory, url, storagePath);

            // Read from the client actually used, so a custom initializer's client timeout governs
            // both the send and the whole-transfer check.
            var msClientTimeout = (long)client.Timeout.TotalMilliseconds;

            try
            {
                using (var request = new HttpRequestMessage())
                {
                    // The repository's last-modified date drives a conditional GET; with SkipCache
                    // or no stored date no header is sent.
                    var lastModifiedDate = dj.SkipCache ? null : _storeService.GetLastModifiedForStoragePath(storagePath);

                    if (lastModifiedDate.HasValue)
                    {
                        request.Headers.IfModifiedSince = new DateTimeOffset(lastModifiedDate.Value);
                    }

                    request.RequestUri = new Uri(url);
                    request.Method = HttpMethod.Get;

                    PrepareRequest(request);

                    if (progressListener != null)
                    {
                        progressListener.OnNext(0);
                    }

                    // ResponseHeadersRead returns once headers arrive, so the body is streamed
                    // below rather than buffered; the send itself is bounded by the client timeout
                    // through TimeoutAfter.
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).TimeoutAfter(msClientTimeout);

                    if (statusCodeCallback != null)
                    {
                        // Runs before any status check, so the job records the code even for 304
                        // and error responses.
                        statusCodeCallback(response.StatusCode);
                    }

                    // A 304 completes progress and returns without opening or committing storage,
                    // leaving the stored file as it was.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        Debug("{0}: Not Modified", url);
                        if (progressListener != null)
                        {
                            progressListener.OnCompleted();
                        }
                        return;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // 503 and 502 return without a file, so the job counts them as timeouts.
                        if (response.StatusCode == HttpStatusCode.ServiceUnavailable || response.StatusCode == HttpStatusCode.BadGateway) return;
                        throw new Exception($"The request returned with HTTP status code {response.StatusCode}");
                    }

                    // Without Content-Length, total stays -1 and no progress beyond the initial 0
                    // is reported.
                    var total = response.Content.Headers.ContentLength.HasValue ? response.Content.Headers.ContentLength.Value : -1L;
                    var canReportProgress = total != -1 && progressListener != null;
                    int msTimeout = (int)ResponseTimeout.TotalMilliseconds;

                    DateTime? date;
                    // The storage stream opens only after a successful status, and the repository
                    // also receives the job.
                    using (var outStream = _storeService.OpenStreamForStoragePath(storagePath, dj))
                    {
                        // ResponseTimeout bounds opening the body stream and, below, each single
                        // read, separately from the client timeout.
                        using (var contentStream = await response.Content.ReadAsStreamAsync().TimeoutAfter(msTimeout))
                        {
                            token.ThrowIfCancellationRequested();

                            try
                            {
                                var totalRead = 0L;
                                var buffer = new byte[4096];
                                var theresMoreToRead = true;

                                do
                                {
                                    token.ThrowIfCancellationRequested();

                                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length, token).TimeoutAfter(msTimeout);
                                    // Checked after every read so the whole transfer, not just one
                                    // read, is held to the client timeout (none when it is -1,
                                    // infinite); a 4096-byte read then costs up to 15 s on its own.
                                    if (msClientTimeout != -1 && sv.ElapsedMilliseconds > msClientTimeout)
                                    {
                                        throw new System.TimeoutException();
                                    }

                                    // A read of 0 bytes marks the end of the body.
                                    if (read <= 0)
                                    {
                                        theresMoreToRead = false;
                                    }
                                    else
                                    {
                                        // Writes are bounded only by the token, not by
                                        // ResponseTimeout.
                                        await outStream.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                        token.ThrowIfCancellationRequested();

                                        totalRead += read;

                                        if (canReportProgress)
                                        {
                                            // Fraction done, e.g. 8192 of 16384 bytes gives 0.5.
                                            progressListener.OnNext(((totalRead * 1.0) / (total * 1.0)));
                                        }
                                    }
                                } while (theresMoreToRead);

                            }
                            catch (Exception e)
                            {
                                Error(e.Message);
                                throw e;
                            }

                        }

                    }

                    // Reached only after both streams are disposed, so the file is committed after
                    // its stream is closed.
                    date = null;

                    if (response.Content.Headers.LastModified.HasValue)
                    {
                        // Passed to CommitFile as UTC; without a Last-Modified header CommitFile
                        // receives null.
                        date = response.Content.Headers.LastModified.Value.UtcDateTime;
                        Debug("{0}: downloaded with date ({1})", url, date);
                    }
                    else
                    {
                        Debug("{0}: downloaded", url);
                    }

                    _storeService.CommitFile(date, storagePath, dj);

                    progressListener.OnCompleted();
                }
            }
            finally
            {
                // The default initializer gives each request its own client when this is set, so
                // no later request gets the disposed one.
                if (this.DisposeClientEveryRequest)
                {
                    client.Dispose();
                }
            }
        }

        public Action<string, string> LogListener { get; set; } = null;

        protected void Debug(string logdata, params object[] par)
        {
            Log("DEBUG", logdata, par);
        }

        protected void Trace(string logdata, params object[] par)
        {
            Log("TRACE", logdata, par);
        }

        protected void Info(string logdata, params object[] par)
        {
            Log("INFO", logdata, par);
        }

        protected void Error(string logdata, params object[] par)
        {
            Log("ERROR", logdata, par);
        }

        protected void Warning(string logdata, params object[] par)
        {
            Log("WARN", logdata, par);
        }

        protected void Log(string mode, string logdata, params object[] par)
        {
            // Formatting happens only when a listener is set.
            if (LogListener != null) LogListener(mode, string.Format(logdata, par));
        }

        /// <summary>
        /// Jobs start Idle, become Started on the thread pool and end in one of the last three
        /// states.
        /// </summary>
        public enum DownloadJobStatus
        {
            Idle,
            Started,
            Completed,
            Cancelled,
            Failed
        }

        /// <summary>
        /// A job is both the progress observer handed to DownloadFileAsync and an observable of its
        /// own status changes.
        /// </summary>
        public class DownloadJob : DownloadServiceObserverCollector<double>, IObservable<DownloadJobStatus>, IObserver<double>
        {
            public object StateObject { get; set; }

            private DownloadJobStatus _status;
            DownloadService _svc;

            public string Url { get; set; }
            public string StoragePath { get; set; }
            /// <summary>
            /// Set by PushDownload(skipCache: true): the request carries no If-Modified-Since.
            /// </summary>
            public bool SkipCache { get; set; }

            DownloadServiceObserverCollector<DownloadJobStatus> _statusObservers = new DownloadServiceObserverCollector<DownloadJobStatus>();

            protected override void Dispose(bool disposing)
            {
                // Cancellation is requested before the base cleanup runs.
                this.Cancel();
                base.Dispose(disposing);
            }

            public IDisposable Subscribe(IObserver<DownloadJobStatus> djstatusObserver)
            {
                return _statusObservers.Subscribe(djstatusObserver);
            }

            /// <summary>
            /// Stays 0 until a response arrives, so a job that failed before any response reports
            /// 0.
            /// </summary>
            public HttpStatusCode StatusCode { get; protected set; } = 0;
            public bool Cancelled { get; protected set; } = false;
            public bool Success { get; protected set; } = false;

            public bool NotModified { get { return StatusCode == HttpStatusCode.NotModified; } }
            /// <summary>
            /// Set for client or per-read timeouts, canceled operations whose token was not
            /// cancelled, and 503 or 502 responses.
            /// </summary>
            public bool Timeout { get; set; } = false;

            public bool PostProcessSucceded { get; protected set; } = false;

            CancellationTokenSource _cancellation;

            List<Func<DownloadJob, Task>> _completedTasks = new List<Func<DownloadJob, Task>>();

            TaskCompletionSource<bool> _completion;

            public DownloadJobStatus Status
            {
                get { return _status; }
                // Observers hear only real changes; the constructor's Idle equals the default
                // value, so it sends nothing.
                protected set
                {
                    if (_status != value)
                    {
                        _status = value;
                        this._statusObservers.OnNext(value);
                    }
                }
            }


            internal DownloadJob(DownloadService svc)
            {
                _svc = svc;
                // The job becomes the task's AsyncState, which DownloadJobCollection uses to find
                // the job from a finished task.
                _completion = new TaskCompletionSource<bool>(this);

                _cancellation = new CancellationTokenSource();

                Status = DownloadJobStatus.Idle;
            }

            bool autocompleted;

            public DownloadJob WhenCompleted(Func<DownloadJob, Task> whenCompleted)
            {
                // After completion the callback runs at once on the thread pool; before that it is
                // queued for autoComplete.
                if (autocompleted)
                {
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await whenCompleted(this);
                    });
                }
                else
                {
                    lock (_completedTasks)
                        _completedTasks.Add(whenCompleted);
                }

                return this;
            }

            internal void start()
            {
                // Cancelled before it got a slot: completes straight away with Status Cancelled,
                // since Cancel already set Cancelled.
                if (_cancellation.Token.IsCancellationRequested)
                {
                    Success = false;
                    autoComplete();
                }
                else
                {

                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            // Started is set only once the pool thread runs, so a job that got a
                            // slot may briefly still read Idle.
                            Status = DownloadJobStatus.Started;
                            Success = false;

                            if (!_cancellation.IsCancellationRequested)
                            {
                                try
                                {

                                    await _svc.DownloadFileAsync(this.Url, this, _cancellation.Token, this.StoragePath,
                                        status => StatusCode = status, this
                                    ).ConfigureAwait(false);

                                    // These codes return normally from DownloadFileAsync; throwing
                                    // here sends them through the catch below, so they fail, count
                                    // as timeouts and uncommit the file.
                                    if(StatusCode == HttpStatusCode.ServiceUnavailable || StatusCode == HttpStatusCode.BadGateway)
                                    {
                                        Timeout = true;

                                        throw new WebException("READ TIMEOUT REACHED", WebExceptionStatus.ConnectFailure);
                                    }

                                    Success = true;

                                    PostProcessSucceded = _svc.DownloadJobPostProcess(this);
                                }
                                catch (Exception ex)
                                {
                                    if (ex is TaskCanceledException)
                                    {
                                        // A cancellation whose token was not cancelled is treated
                                        // as a timeout rather than as a Cancel call.
                                        if (!(ex as TaskCanceledException).CancellationToken.IsCancellationRequested)
                                        {
                                            Timeout = true;
                                        }
                                    }

                                    if (ex is TimeoutException)
                                    {
                                        Timeout = true;
                                    }


                                    var wex = ex as WebException;

                                    if (wex != null &&
                                        wex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        Timeout = true;
                                    }

                                    _svc.Error("{0} -> {1} : {2}", this.Url, this.StoragePath, ex.Message);

                                    // Reports the failure through the job's own IObserver<double>
                                    // side, then asks the repository to discard the file for this
                                    // path.
                                    this.OnError(ex);

                                    _svc._storeService.UncommitFile(this.StoragePath, this);
                                }
                            }
                            else
                            {
                                Cancelled = true;
                            }
                        }
                        finally
                        {
                            // Runs whether the download succeeded, failed or threw, so the job's
                            // task completes in every case that reaches start.
                            autoComplete();
                        }
                    });
                }
            }

            internal void autoComplete()
            {
                if (!autocompleted)
                {
                    autocompleted = true;
                    // Example: a download that failed after Cancel ends Cancelled, while one that
                    // failed on its own ends Failed.
                    Status = Success ? DownloadJobStatus.Completed : (Cancelled ? DownloadJobStatus.Cancelled : DownloadJobStatus.Failed);
                    // The task's result is Success, and it is never faulted or cancelled, so
                    // awaiting it does not throw; callers check the bool.
                    _completion.SetResult(Success);

                    // Callbacks run one at a time in registration order, each awaited before the
                    // next; one added while the loop runs is picked up because the list is read
                    // again after each removal.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        Func<DownloadJob, Task> cTask;
                        lock (_completedTasks)
                        {
                            cTask = _completedTasks.FirstOrDefault();
                        }

                        while (cTask != null)
                        {
                            await cTask(this);

                            lock (_completedTasks)
                            {
                                _completedTasks.RemoveAt(0);
                                cTask = _completedTasks.FirstOrDefault();
                            }
                        }
                    });
                }
            }

            public void Cancel()
            {
                // Has no effect once the download has succeeded or after a first Cancel; otherwise
                // the token stops the transfer at its next check.
                if (!this.Success && !_cancellation.IsCancellationRequested)
                {
                    Cancelled = true;
                    Status = DownloadJobStatus.Cancelled;
                    _cancellation.Cancel();
                }
            }

            public Task<bool> Task
            {
                get
                {
                    return _completion.Task;
                }
            }
        }
    }

    static class TaskExtensions
    {
        internal delegate void TimerCallback(object state);

        /// <summary>
        /// A timer built on Task.Delay: disposing cancels the delay, and NotOnCanceled then keeps
        /// the callback from running.
        /// </summary>
        internal sealed class Timer : CancellationTokenSource, IDisposable
        {
            internal Timer(TimerCallback callback, object state, int dueTime, int period)
            {
                Task.Delay(dueTime, Token).ContinueWith((t, s) =>
                {
                    var tuple = (Tuple<TimerCallback, object>)s;
                    tuple.Item1(tuple.Item2);
                }, Tuple.Create(callback, state), CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
                    TaskScheduler.Default);
            }

            public void Dispose()
            {
                Cancel();
            }
        }

        public static Task<T> TimeoutAfter<T>(this Task<T> task, long millisecondsTimeout)
        {
            // -1 means no timeout, and an already finished task needs none, so both are returned
            // unwrapped.
            if (task.IsCompleted || (millisecondsTimeout == -1)) return task;
            var tcs = new TaskCompletionSource<T>();
            if (millisecondsTimeout == 0) // nuke early if it's a failure case
            {
                tcs.SetException(new TimeoutException());
                return tcs.Task;
            }
            // The timer faults the proxy with TimeoutException if it fires first; otherwise the
            // task's continuation below settles it. The wrapped task itself keeps running after a
            // timeout.
            var timer = new Timer(state =>
            {
                var timerTcs = (TaskCompletionSource<T>)state;
                timerTcs.TrySetException(new TimeoutException());
            }, tcs, (int)millisecondsTimeout, Timeout.Infinite);
            task.ContinueWith((antecedent, state) => // once either task or the timer has expired
            {
                var tuple = (Tuple<Timer, TaskCompletionSource<T>>)state;
                tuple.Item1.Dispose(); // cancel the timer
                MarshalTaskResults(antecedent, tuple.Item2); // marshal state across; noop if already complete
            }, Tuple.Create(timer, tcs), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return tcs.Task;
        }

        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    // The proxy stores source.Exception, an AggregateException, so awaiting the
                    // proxy throws that AggregateException rather than the inner error.
                    proxy.TrySetException(source.Exception);
                    break;
                case TaskStatus.Canceled:
                    // TrySetCanceled carries no token, so an awaiter's TaskCanceledException
                    // reports an uncancelled token.
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    Task<TResult> result = source as Task<TResult>;
                    // A plain Task yields default(TResult).
                    proxy.TrySetResult(result == null ? default(TResult) : result.Result);
                    break;
            }
        }
    }
}
