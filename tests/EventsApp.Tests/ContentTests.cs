using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppCore;
using AppCore.AppContentModule;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using AppCore.XamAnd.Implementations;
using CYTERIA;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>Connectivity the test switches by hand.</summary>
    public class SwitchableMachine : ILocalMachineAppModule
    {
        public IAppCoreContext Context { get; set; }
        public ConnectivityStatus Status { get; set; }
        /// <summary>
        /// Reports whatever Status the test last set, so the deferred module sees the machine go
        /// offline or online at the moment the test chooses.
        /// </summary>
        public Task<ConnectivityStatus> CheckConnectivity() => Task.FromResult(Status);
    }

    /// <summary>Counts the requests in flight at once, holding each one for a moment.</summary>
    class ConcurrencyProbe : DelegatingHandler
    {
        int current;
        public int Max;

        public ConcurrencyProbe() : base(new HttpClientHandler()) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Increment returns the new count, so each request sees how many are in flight, itself
            // included. The lock keeps two requests that compare at once from overwriting a larger
            // Max with a smaller one.
            var now = Interlocked.Increment(ref current);
            lock (this) Max = Math.Max(Max, now);
            // The delay holds each slot before forwarding, so requests pushed together overlap
            // even when the server answers at once.
            await Task.Delay(150);
            // The finally block frees the slot even when the send throws or is cancelled.
            try { return await base.SendAsync(request, ct); }
            finally { Interlocked.Decrement(ref current); }
        }
    }

    /// <summary>Answers with a body that sends a few bytes and then stalls.</summary>
    class StalledBody : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var pipe = new System.IO.Pipelines.Pipe();
            // The write is not awaited and the writer is never completed, so a reader gets the
            // four bytes and then waits with no end; only a response timeout ends the read.
            pipe.Writer.WriteAsync(Encoding.UTF8.GetBytes("part"));
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StreamContent(pipe.Reader.AsStream()) });
        }
    }

    /// <summary>Answers every request with 503.</summary>
    class Unavailable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable));
    }

    /// <summary>Holds every request until opened, and notes the order of the queries asked.</summary>
    class Gate : DelegatingHandler
    {
        /// <summary>
        /// The test sets this once, and every request held in SendAsync then goes on together.
        /// </summary>
        public readonly TaskCompletionSource<bool> Opened = new TaskCompletionSource<bool>();
        public readonly List<string> Asked = new List<string>();

        public Gate() : base(new HttpClientHandler()) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The query is noted before the wait, so Asked keeps the order in which requests
            // reached the handler, not the order in which they finished; the lock guards adds from
            // requests running at once.
            lock (Asked) Asked.Add(request.RequestUri.Query);
            await Opened.Task;
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>The context's rest module, holding each file upload until the test lets it go.</summary>
    class HeldUploads : IRestAppModule
    {
        readonly IRestAppModule rest;
        /// <summary>
        /// Sending is released once for each upload that starts, and Go is released by the test for
        /// each upload it lets through; both start at zero.
        /// </summary>
        public readonly SemaphoreSlim Sending = new SemaphoreSlim(0), Go = new SemaphoreSlim(0);

        public HeldUploads(IRestAppModule rest) { this.rest = rest; }

        public IAppCoreContext Context { get; set; }

        public Task<RestResponse> Send(string url, HttpMethod method, string body, IDictionary<string, string> additionalHeaders = null, Encoding encoding = null) =>
            rest.Send(url, method, body, additionalHeaders, encoding);

        public async Task<RestResponse> PostFile(string url, string fileName, Stream fileContent)
        {
            // Signalling before waiting lets the test know that an upload has begun while that
            // upload is still held.
            Sending.Release();
            await Go.WaitAsync();
            return await rest.PostFile(url, fileName, fileContent);
        }

        public Task<RestResponse> PostFiles(string url, string[] fileNameArray, Stream[] fileContentArray) => rest.PostFiles(url, fileNameArray, fileContentArray);
    }

    [Collection("server")]
    public class ContentTests
    {
        readonly ServerFixture server;

        public ContentTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The context gets the deferred content module on "contents". The login must return
        /// non-null, or the test fails here.
        /// </summary>
        async Task<IAppCoreContext> loggedIn()
        {
            var ctx = TestApp.Bootstrap(server.Url).EnableDeferredAppContentModule("contents").MainContext;
            Assert.NotNull(await ctx.ResolveModule<IAppAuthModule>().Login("anna", "anna123"));
            return ctx;
        }

        static string text(Stream s)
        {
            // Reads the whole stream as text and disposes of it.
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        [Fact]
        public async Task ContentsAreListedFetchedOpenedStoredAndDeletedThroughTheCache()
        {
            var ctx = await loggedIn();
            var contents = new AppContentModule(ctx, ctx.ResolveModule<ILocalStorageAppModule>(), ctx.ResolveModule<IJsonSerializer>(), ctx.ResolveModule<IRestAppModule>());

            // The pattern matches exactly one key, so Single fails if the list holds none or more
            // than one.
            var doc = Assert.Single(await contents.List("^/languages/languages\\.json$"));
            Assert.False(contents.IsFetched(doc.FileKey));
            Assert.True((await contents.Fetch(new[] { doc.FileKey })).Success);
            // The cached copy is expected to carry the server's LastModified as its write time.
            Assert.Equal(doc.LastModified, File.GetLastWriteTimeUtc(contents.GetLocalPath(doc.FileKey)));
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data/contents/languages/languages.json")), text(await contents.Open("languages/languages.json")));

            Assert.True((await contents.Store("/tests/note.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")))).Success);
            Assert.Contains(await contents.List("^/tests/"), d => d.FileKey == "/tests/note.txt");
            Assert.Equal("hello", text(await contents.Open("/tests/note.txt", false)));
            // GetAwaiter().GetResult() rethrows the Store call's own exception rather than an
            // AggregateException, so the test sees the InvalidDataException that a key with an
            // empty segment is expected to raise.
            Assert.Throws<InvalidDataException>(() => contents.Store("/bad//key", new MemoryStream()).GetAwaiter().GetResult());

            Assert.True((await contents.Delete("/tests/note.txt")).Success);
            Assert.False(contents.IsFetched("/tests/note.txt"));
            Assert.Empty(await contents.List("^/tests/"));
            // A key that does not exist is expected to make Open return null and Fetch report no
            // success.
            Assert.Null(await contents.Open("/tests/missing.txt"));
            Assert.False((await contents.Fetch(new[] { "/tests/missing.txt" })).Success);
        }

        [Fact]
        public async Task DeferredStoreWhileOfflineIsSentOnceOnline()
        {
            var machine = new SwitchableMachine { Status = ConnectivityStatus.NotConnected };
            // Override swaps in the switchable machine for this context only, so the deferred
            // module takes its connectivity from the test.
            var ctx = (await loggedIn()).Override(typeof(ILocalMachineAppModule), c => machine);
            var deferred = ctx.ResolveModule<DeferredAppContentModule>();

            Assert.True((await deferred.Store("/tests/offline.txt", new MemoryStream(Encoding.UTF8.GetBytes("later")))).Success);
            // Waits until any sync attempt that started has ended, so the count below is not read
            // mid-send. Offline, the store is expected to stay pending and still be readable from
            // the local copy.
            await deferred.WaitForDeferredSyncTerminated();
            Assert.Equal(1, await deferred.CountPending());
            Assert.Equal("later", text(await deferred.Open("/tests/offline.txt")));
            Assert.Contains(await deferred.List("^/tests/offline.txt$"), d => d.FileKey == "/tests/offline.txt");

            machine.Status = ConnectivityStatus.Connected;
            // Once the machine reports Connected, the relaunched deferred task is expected to send
            // the pending store, leaving nothing pending and the key listed on the server.
            await deferred.LaunchDeferredTaskIfNeeded();
            await deferred.WaitForDeferredSyncTerminated();

            Assert.Equal(0, await deferred.CountPending());
            var rest = ctx.ResolveModule<IRestAppModule>();
            Assert.Contains("/tests/offline.txt", (await rest.Get("/contents/list/?q=offline")).Content);
            Assert.True((await ctx.ResolveModule<IAppContentModule>().Delete("/tests/offline.txt")).Success);
        }

        [Fact]
        public async Task AKeyStoredAgainWhileItsStoreIsSentIsSentAfterIt()
        {
            var main = await loggedIn();
            var rest = main.ResolveModule<IRestAppModule>();
            var held = new HeldUploads(rest);
            // Only the deferred module's rest calls pass through the held uploads; rest still
            // reaches the server directly for the check.
            var deferred = main.Override(typeof(IRestAppModule), c => held).ResolveModule<DeferredAppContentModule>();

            await deferred.Store("/tests/again.txt", new MemoryStream(Encoding.UTF8.GetBytes("first")));
            // Waits up to ten seconds for the first upload to be held in PostFile before the key
            // is stored a second time.
            Assert.True(await held.Sending.WaitAsync(10000));
            await deferred.Store("/tests/again.txt", new MemoryStream(Encoding.UTF8.GetBytes("second")));
            // Two releases let both uploads through, the first one and the one for the second
            // store.
            held.Go.Release(2);
            await deferred.WaitForDeferredSyncTerminated();

            Assert.Equal(0, await deferred.CountPending());
            // The server ends with "second", which holds only if the second store was sent after
            // the first one.
            Assert.Equal("second", (await rest.Get("/contents/tests/again.txt")).Content);
            Assert.True((await main.ResolveModule<IAppContentModule>().Delete("/tests/again.txt")).Success);
        }

        static DownloadService downloads(IAppCoreContext ctx, string folder, Func<HttpMessageHandler> handler = null)
        {
            // The repository keeps the files under the given folder of the local storage. The
            // handler factory is replaced only when one is given, so the other downloads use the
            // service's own handler.
            var ds = new DownloadService(new DataRepository(ctx.ResolveModule<ILocalStorageAppModule>(), folder));
            if (handler != null) ds.MessageHandlerFactory = handler;
            return ds;
        }

        [Fact]
        public async Task DownloadQueueRunsFourAtATime()
        {
            var ctx = TestApp.Bootstrap(server.Url).MainContext;
            var probe = new ConcurrencyProbe();
            var ds = downloads(ctx, "dl", () => probe);

            // Nine downloads of the same file go to different names, more than four, so the queue
            // always has another job ready whenever a slot frees.
            var jobs = Enumerable.Range(0, 9).Select(i => ds.PushDownload(server.Url + "/contents/languages/languages.json", $"f{i}.json")).ToList();
            await Task.WhenAll(jobs.Select(j => j.Task));

            Assert.All(jobs, j => Assert.Equal(DownloadService.DownloadJobStatus.Completed, j.Status));
            // Exactly 4 shows that four ran at once and that no more ever did.
            Assert.Equal(4, probe.Max);
        }

        [Fact]
        public async Task AQueuedDownloadWaitsItsTurnAndALifoOneGoesFirst()
        {
            var ctx = TestApp.Bootstrap(server.Url).MainContext;
            var gate = new Gate();
            var ds = new DownloadService(new DataRepository(ctx.ResolveModule<ILocalStorageAppModule>(), "queue"), 1) { MessageHandlerFactory = () => gate };
            // The URLs differ only in their query, so the gate's list tells the jobs apart.
            var url = server.Url + "/contents/languages/languages.json?";

            var jobs = new[] { ds.PushDownload(url + "busy", "0.json"), ds.PushDownload(url + "a", "a.json"), ds.PushDownload(url + "b", "b.json"), ds.PushDownload(url + "now", "n.json", lifo: true) };
            gate.Opened.SetResult(true);
            await Task.WhenAll(jobs.Select(j => j.Task));

            // With the gate closed, only the first job is expected to reach the handler. The job
            // pushed last with lifo is then expected to be asked before a and b, which were queued
            // earlier.
            Assert.Equal(new[] { "?busy", "?now", "?a", "?b" }, gate.Asked);
        }

        [Fact]
        public async Task DownloadKeepsTheFileOn304AndDropsAFailedOne()
        {
            var ctx = TestApp.Bootstrap(server.Url).MainContext;
            var storage = ctx.ResolveModule<ILocalStorageAppModule>();
            var ds = downloads(ctx, "dl");
            var url = server.Url + "/contents/languages/languages.json";

            Assert.True(await ds.PushDownload(url, "lang.json").Task);
            var again = ds.PushDownload(url, "lang.json");
            // The second download of the same URL is expected to report NotModified and to keep
            // the file from the first download.
            Assert.True(await again.Task);
            Assert.True(again.NotModified);
            Assert.True(storage.Exists(StorageType.Cache, "dl/lang.json"));

            var missing = ds.PushDownload(server.Url + "/contents/nothing/here.json", "none.json");
            Assert.False(await missing.Task);
            Assert.Equal(DownloadService.DownloadJobStatus.Failed, missing.Status);
            // A 503 answer is expected to fail the job with its Timeout flag set, not only its
            // status.
            var busy = downloads(ctx, "dl", () => new Unavailable()).PushDownload(url, "lang.json");
            Assert.False(await busy.Task);
            Assert.True(busy.Timeout);

            var fresh = downloads(ctx, "fresh");
            // A client that is disposed after each request and has no client timeout is still
            // expected to complete two downloads one after the other.
            fresh.DisposeClientEveryRequest = true;
            fresh.ClientTimeout = Timeout.InfiniteTimeSpan;
            Assert.True(await fresh.PushDownload(url, "a.json").Task);
            Assert.True(await fresh.PushDownload(url, "b.json").Task);

            var stalled = downloads(ctx, "dl", () => new StalledBody());
            // The stalled body never ends, so this 300 ms response timeout is what fails the job.
            stalled.ResponseTimeout = TimeSpan.FromMilliseconds(300);
            var broken = stalled.PushDownload(url, "lang.json");
            Assert.False(await broken.Task);
            Assert.True(broken.Timeout);
            // After everything, the dl folder is expected to hold only lang.json: the failed
            // none.json is not kept, and the timed-out download does not remove lang.json.
            Assert.Equal(new[] { "lang.json" }, Directory.GetFiles(storage.GetAbsoluteFullPath(StorageType.Cache, "dl")).Select(Path.GetFileName));
        }
    }
}
