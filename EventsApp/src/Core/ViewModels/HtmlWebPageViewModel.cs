/*
 * View model behind a web view page that either shows an external URL or renders HTML taken from a
 * page payload, with its "contents:" references rewritten to locally cached files. The view
 * reports page loading through StartLoading and StopLoading, which drive a debounced IsLoading,
 * and calls handlers in NativeFuncs by name with a raw string, getting object arrays back. Every
 * handler runs through CallFunc, which is gated by the shared cancellation source cts: reload
 * swaps in a new one, and refreshPage clears it while a refresh runs. The handlers cover REST
 * calls with caching, dialogs, a busy indicator, calendar entries, navigation and shared context
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using EventsApp.Core.Interfaces;
using AppCore.Interfaces;
using AppCore.Logging;
using Caching;
using EntitiesEngine;
using AppPagesModule;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Interfaces;
using ReactiveUI;
using System.Reactive.Linq;
using Xam.Reactive.Concurrency;
using Nostromo.Extensions;
using System.Threading.Tasks;
using AppCore;
using CYTERIA;

namespace EventsApp.Core.ViewModels
{

    public class HtmlWebPageViewModel : BaseViewModel
    {
        private bool _openExtranalUrl = false;
        public ILocalMachineAppModule LocalMachine { get; set; }

        /// <summary>
        /// Feeds isLoading: StartLoading pushes true and StopLoading pushes false.
        /// </summary>
        readonly System.Reactive.Subjects.ISubject<bool> loadingSubject = new System.Reactive.Subjects.Subject<bool>();

        public ReactiveUI.IReactiveCommand RefreshCommand { get; }

        public bool OpenExternalUrl { get { return _openExtranalUrl; } set { this.RaiseAndSetIfChanged (ref _openExtranalUrl, value); } }

        readonly ObservableAsPropertyHelper<bool> isLoading;
        public bool IsLoading => isLoading.Value;

        private bool isRefreshing;
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set { this.RaiseAndSetIfChanged(ref isRefreshing, value); }
        }

        private bool isRefreshEnabled;
        public bool IsRefreshEnabled
        {
            get { return isRefreshEnabled; }
            set { this.RaiseAndSetIfChanged(ref isRefreshEnabled, value); }
        }

        private bool _openInModal = false;
        public bool OpenInModal { get { return _openInModal; } set { this.RaiseAndSetIfChanged (ref _openInModal, value); } }

        private string baseUrl;
        public string BaseUrl { get { return baseUrl; } set { this.RaiseAndSetIfChanged (ref baseUrl, value); } }

        private DateTime lastReload;
        /// <summary>
        /// Setting this to the current time tells the view to reload when HtmlContent is assigned
        /// an unchanged value.
        /// </summary>
        public DateTime ReloadRequest { get { return lastReload; } set { this.RaiseAndSetIfChanged (ref lastReload, value); } }

        /// <summary>
        /// External-URL variant: the view loads BaseUrl directly, and no HTML is rendered from the
        /// payload.
        /// </summary>
        public HtmlWebPageViewModel(IAppCoreContext context, AppPage page, string url, bool openInModal = false) : base(context)
        {
            if(url.StartsWith("www"))
            {
                url = "http://" + url;
            }
            OpenExternalUrl = true;
            BaseUrl = url;
            OpenUrlCommand = ReactiveCommand.CreateFromTask<string>(async target => await Pages.NavigatePage(target, Navigator));
            Page = page;
            Title = page.Title;
            OpenInModal = openInModal;

            // A true value is shown at once, while a false value waits 500 ms; Switch drops that
            // pending false if a new true arrives first, so short gaps between loads don't flicker
            // the indicator, and DistinctUntilChanged removes repeated values before they reach
            // the UI thread.
            isLoading = loadingSubject
                .Select(loading => loading ? Observable.Return(true) : Observable.Return(false).Delay(TimeSpan.FromMilliseconds(500)))
                .Switch()
                .DistinctUntilChanged()
                .ToProperty(this, vm => vm.IsLoading, scheduler: XamarinDispatcherScheduler.Current);

            // CallFunc returns null while cts is null, so it is created before any bridge call can
            // arrive.
            cts = new System.Threading.CancellationTokenSource();

            RegisterApiFunctions();
        }

        protected override void whenAttached(System.Reactive.Disposables.CompositeDisposable subs)
        {
            // The pageUpdated subscription is added to subs, so it lives only as long as this
            // attachment; each update re-renders the payload through reload.
            base.whenAttached (subs);
            var disp = this.pageUpdated.Subscribe (x=> {
                reload();
            });
            subs.Add (disp);
        }

        public async System.Threading.Tasks.Task CloseModal()
        {
            // Only a page pushed as a modal is popped; otherwise the call does nothing.
            if(OpenInModal)
            {
                await Navigator.PopModalAsync(true);
            }
        }

        private string htmlContent;
        public string HtmlContent
        {
            get { return htmlContent; }
            set
            {
                // Assigning the same string raises no property change, so ReloadRequest is bumped
                // instead to still make the view reload.
                if(htmlContent == value)
                {
                    this.ReloadRequest = DateTime.Now;
                }
                else
                {
                    htmlContent = value;
                    this.RaisePropertyChanged ();
                }
            }
        }

        /// <summary>
        /// Maps a function name sent by the page's script to a handler that takes the raw argument
        /// string; it is filled by RegisterApiFunctions.
        /// </summary>
        private IReadOnlyDictionary<string, Func<string, Task<object[]>>> nativeFuncs;
        public IReadOnlyDictionary<string, Func<string, Task<object[]>>> NativeFuncs { get { return nativeFuncs; }
        set {
            this.RaiseAndSetIfChanged(ref nativeFuncs, value);
        }}

        public override bool ShouldHandlePageUpdates
        {
            get
            {
                // Page updates are ignored while the web view reports it is still loading.
                return !IsLoading;
            }
        }


        /// <summary>
        /// Cached-content variant: BaseUrl points at the local "webcache" folder, so relative paths
        /// produced by RenderPayload resolve against it.
        /// </summary>
        public HtmlWebPageViewModel(IAppCoreContext context, AppPage page) : base(context)
        {
            cts = new System.Threading.CancellationTokenSource();
            LocalStorage = context.ResolveModule (typeof(ILocalStorageAppModule)) as ILocalStorageAppModule;
            Contents = context.ResolveModule (typeof(IAppContentModule)) as IAppContentModule;
            ContentsPath = LocalStorage.GetAbsoluteFullPath (StorageType.AppInternalPrivateFolder, "webcache");
            Title = page.Title;
            // BaseUrl always ends with exactly one slash, e.g. "/x/webcache" and "/x/webcache/"
            // both become "/x/webcache/".
            BaseUrl = ContentsPath.TrimEnd ('/') + "/";

            OpenUrlCommand = ReactiveCommand.CreateFromTask<string>(async url => {
                await Pages.NavigatePage(url, Navigator);
            });

            // A payload with no "contents" entry renders an empty string.
            HtmlContent = RenderPayload (page.Payload["contents"]?.ToString() ?? "");

            IsRefreshEnabled = true;

            RefreshCommand = ReactiveCommand.CreateFromTask (refreshPage);

            isLoading = loadingSubject
                .Select(loading => loading ? Observable.Return(true) : Observable.Return(false).Delay(TimeSpan.FromMilliseconds(500)))
                .Switch()
                .DistinctUntilChanged()
                .ToProperty(this, vm => vm.IsLoading, scheduler: XamarinDispatcherScheduler.Current);

            RegisterApiFunctions();
        }

        public ILocalStorageAppModule LocalStorage
        {
            get;
            set;
        }

        public IAppContentModule Contents
        {
            get;
            set;
        }

        public string ContentsPath
        {
            get;
            set;
        }

        public ICommand OpenUrlCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Cancels the token held by in-flight REST calls so their later checks throw, then starts
        /// a fresh source so new bridge calls are accepted before re-rendering.
        /// </summary>
        private void reload()
        {
            cts?.Cancel();
            cts?.Dispose();
            cts = new System.Threading.CancellationTokenSource();

            HtmlContent = RenderPayload(Page.Payload["contents"]?.ToString () ?? "");
        }


        private bool actuallyRefreshing;
        /// <summary>
        /// Pull-to-refresh handler; actuallyRefreshing makes overlapping invocations return at
        /// once.
        /// </summary>
        private async Task refreshPage()
        {
            if (actuallyRefreshing)
                return;

            try
            {
                cts?.Cancel();
                cts?.Dispose();
                // With cts null, CallFunc and RestApiFunc return null, so bridge calls are refused
                // until reload creates a new source.
                cts = null;
                actuallyRefreshing = true;
                IsRefreshing = true;
                // The 1500 ms delay keeps the refresh indicator visible for at least that long
                // even when ForcePageReload finishes sooner.
                await Task.WhenAll(
                    this.ForcePageReload (),
                    Task.Delay(1500)
                );
                await Task.Yield();
            }
            finally
            {
                // Runs even when ForcePageReload throws, so the indicator and the guard flag are
                // always reset.
                IsRefreshing = false;
                actuallyRefreshing = false;
            }
        }



        private System.Threading.CancellationTokenSource cts;

        /// <summary>
        /// Handle to the busy dialog shown by StatusApiFunc; non-null means a dialog is open.
        /// </summary>
        private IDisposable loaderStatus;

        public override System.Threading.Tasks.Task Disappearing()
        {
            // Closes any busy dialog still open so it doesn't outlive the page.
            loaderStatus?.Dispose();
            loaderStatus = null;

            return base.Disappearing();
        }

        public void StopLoading()
        {
            loadingSubject.OnNext(false);
        }

        public void StartLoading()
        {
            loadingSubject.OnNext(true);
        }

        /// <summary>
        /// Rewrites each "contents:" reference to a path relative to ContentsPath, then passes the
        /// result through InjectAppCss.
        /// </summary>
        string RenderPayload(string html)
        {
            // The url group takes every following character up to a double quote, single quote or
            // caret, e.g. src="contents:img/a.png" yields "img/a.png".
            const string format = "contents:(?<url>[^\"^']*)";

            var parsed = System.Text.RegularExpressions.Regex.Replace
                (
                    html,
                    format,
                    m =>
                    {
                        string url = m.Groups["url"].Value;
                        // A reference not yet fetched is only logged; it is still rewritten to its
                        // expected local path.
                        if (!Contents.IsFetched(url))
                        {
                            logger.Warn(() => url + " non è disponibile localmente");
                        }

                        var path = GetRelativePath(ContentsPath, Contents.GetLocalPath(url).Trim());
                        return path;
                    }
                );

            // Inject app CSS
            parsed = Modules.InternalServerModule.InjectAppCss (parsed);

            return parsed;
        }

        /// <summary>
        /// Removes the base folder from the content path, e.g. base "/d/webcache/" and content
        /// "/d/webcache/img/a.png" give "img/a.png"; trailing slashes are trimmed from both first
        /// so the leftover has no leading slash.
        /// </summary>
        private string GetRelativePath(string basePath, string contentPath)
        {
            var normalizedBase = basePath.Replace('"', '/').TrimEnd('/');
            var normalizedContentpath = contentPath.Replace('"', '/').TrimEnd('/');

            var path = normalizedContentpath.Replace(normalizedBase, "").TrimStart('/');

            return path;
        }

        /// <summary>
        /// Builds a new read-only table and assigns it through NativeFuncs, raising a property
        /// change; "navigate", "context" and "getContextItem" get the raw string, the others a
        /// JSON-deserialized argument.
        /// </summary>
        private void RegisterApiFunctions()
        {
            NativeFuncs = new System.Collections.ObjectModel.ReadOnlyDictionary<string, Func<string, Task<object[]>>>(new Dictionary<string, Func<string, Task<object[]>>>
            {
                { "rest", rawdata => CallFunc<RestFuncData> (rawdata, RestApiFunc) },
                { "navigate", rawdata => CallFunc(rawdata, NavigateApiFunc) },
                { "alert", rawdata => CallFunc<AlertFuncData> (rawdata, AlertApiFunc) },
                { "confirm", rawdata => CallFunc<AlertFuncData> (rawdata, ConfirmApiFunc) },
				{ "status", rawdata => CallFunc<StatusFuncData> (rawdata, StatusApiFunc) },
                { "calendar", rawdata => CallFunc<CalendarFuncData> (rawdata, CalendarApiFunc) },
				{ "context", rawdata => CallFunc (rawdata, ContextApiFunc) },
                { "getContextItem", rawdata => CallFunc (rawdata, GetContextItemApiFunc) },
                { "setContextItem", rawdata => CallFunc<ContextItemFuncData> (rawdata, SetContextItemApiFunc) }
            });
        }

        public class CalendarFuncData
        {
            public string Id { get; set; }

            public string Title { get; set; }

            public DateTime StartDate { get; set; }

            public DateTime EndDate { get; set; }

            public string Place { get; set; }

            public bool Remove { get; set; }
        }

        /// <summary>
        /// Remove selects removal by Id; otherwise an entry is added from the given fields. The
        /// single returned element is the service's success flag.
        /// </summary>
        async Task<object[]> CalendarApiFunc(CalendarFuncData arg)
        {
            bool check = false;

            if (!arg.Remove)
            {
                var calendarModel = new CalendarModel
                {
                    ID = arg.Id,
                    Title = arg.Title,
                    StartDate = arg.StartDate,
                    EndDate = arg.EndDate,
                    Location = arg.Place
                };
                
                check = await CalendarS.AddToCalendar(calendarModel);
            }
            else
            {
                check= await CalendarS.RemoveFromCalendar(arg.Id);
            }
            return new object[] { check };
        }

        public ICalendarService CalendarS { get; set; }

        Task<object[]> ContextApiFunc(string s) => Task.FromResult(new object[] { this.Context });

        /// <summary>
        /// The key "baseUrl" is answered with the app server URL instead of a context lookup.
        /// </summary>
        Task<object[]> GetContextItemApiFunc(string key) 
        {
            var val = key == "baseUrl" ? EventsApp.Core.Globals.AppServerUrl : Context.GetItem(key);
            return Task.FromResult(new object[] { val });
        }

        class ContextItemFuncData
        {
            public string Key { get; set;}

            public object Value { get; set;}
        }

        /// <summary>
        /// The write is queued on the UI thread and not awaited, so the handler returns null before
        /// the item is actually set.
        /// </summary>
        Task<object[]> SetContextItemApiFunc(ContextItemFuncData item)
        {
            FireOnMainThread(()=>
                {                    
                    Context.SetItem(item.Key, item.Value);
                });
            return Task.FromResult<object[]>(null);
        }

        /// <summary>
        /// Failures are not thrown back to the page: any exception becomes a one-element array
        /// holding an object with details, type and message.
        /// </summary>
        async Task<object[]> CallFunc(string rawdata, System.Func<string, Task<object[]>> asyncFunc)
        {
            // A null or cancelled source means a refresh or reload is under way, and the call is
            // refused with null.
            if (cts == null)
            {
                return null;
            }

            if (cts.Token.IsCancellationRequested)
            {
                return null;
            }

            try
            {
                object[] res = await asyncFunc(rawdata).ConfigureAwait(false);

                return res;
            }
            catch (Exception e)
            {
                return new object[] { new { details = e.ToString(), type = e.GetType().Name, message = e.Message } };
            }
        }

        /// <summary>
        /// Same gating and error wrapping as the untyped overload, but the raw string is first
        /// deserialized from JSON into T, so malformed JSON also comes back as an error object.
        /// </summary>
        async Task<object[]> CallFunc<T>(string rawdata, System.Func<T, Task<object[]>> asyncFunc)
        {
            if (cts == null)
            {
                return null;
            }
            if (cts.Token.IsCancellationRequested)
            {
                return null;
            }

            try
            {
                object[] res = await asyncFunc (JsonConvert.DeserializeObject<T> (rawdata)).ConfigureAwait (false);

                return res;
            }
            catch (Exception e)
            {
                return new object[] { new { details = e.ToString (), type = e.GetType ().Name, message = e.Message } };
            }
        }


        class RestFuncData
        {
            public string Url { get; set;}
            public bool AllowCache { get; set;}
            /// <summary>
            /// Negative default means no fallback value is passed to the cache, which then receives
            /// TimeSpan.Zero.
            /// </summary>
            public int FallbackToCache { get; set;} = -1; //ms
            public string Method { get; set;}
            public JToken Body { get; set;}
            public string CacheKey { get; set;}
            /// <summary>
            /// Negative default selects the 10000 ms timeout; zero disables the timeout.
            /// </summary>
            public int TimeoutMs { get; set;} = -1;
        }

        class AlertFuncData
        {
            public string Title { get; set;}

            public string Message { get; set;}

            public string Ok { get; set;}

            public string Cancel { get; set;}
        }

        /// <summary>
        /// The token is captured once, so a reload during the request makes the later checks throw,
        /// and that is reported through CallFunc as an error object.
        /// </summary>
        async Task<object[]> RestApiFunc(RestFuncData arg)
        {
            if (cts == null)
                return null;
            
            var cToken = cts.Token;
            cToken.ThrowIfCancellationRequested();

            // A missing method defaults to GET.
            if (string.IsNullOrEmpty (arg.Method)) {
                arg.Method = "GET";
            }
			var method = new System.Net.Http.HttpMethod (arg.Method);

            var querySeparator = "?";

            // The channel is appended as an extra query parameter, e.g. "a?b=1" becomes
            // "a?b=1&channel=X" and "a" becomes "a?channel=X".
            if (arg.Url.Contains ("?"))
                querySeparator = "&";

            var requesturl = arg.Url + querySeparator + "channel=" + Context.ResolveModule<AppPagesModule.AppPagesModule>().CurrentChannel;
            

            int timeout = 10000;
            if (arg.TimeoutMs >= 0)
            {
                timeout = arg.TimeoutMs;
            }

            // Does the actual request: it fails fast with a ConnectFailure WebException when there
            // is no connectivity, applies the timeout only when it is positive, and rethrows the
            // response's own exception on failure.
            Func<string, int, System.Threading.CancellationToken, Task<JToken>> request = async (url, tout, token) => 
            {
                token.ThrowIfCancellationRequested();

                var connectivity = await LocalMachine.CheckConnectivity();
                if (connectivity == ConnectivityStatus.None)
                    throw new System.Net.WebException("nessuna connessione disponibile", System.Net.WebExceptionStatus.ConnectFailure);

                Task<AppCore.Interfaces.RestResponse> restreq = Context.ResolveModule<AppCore.Interfaces.IRestAppModule>()
                    .Send (url, method, arg.Body?.ToString () ?? "");

				if (tout > 0)
					restreq = restreq.TimeoutAfter(tout);

				var res = await restreq;

				if (!res.Success)
				{
					throw res.Exception;
				}
				// The response body is parsed as JSON, so a non-JSON body throws here.
				return JsonConvert.DeserializeObject<JToken>(res.Content);
            };
            JToken result = null;

            var cacheKey = arg.CacheKey;
            // Without an explicit key, the MD5 of the full request URL (channel included) is used,
            // so different channels cache separately.
            if (string.IsNullOrEmpty(cacheKey))
            {
                cacheKey = Context.ResolveModule<IAppAuthModule>().MD5(requesturl);
            }

            cToken.ThrowIfCancellationRequested();

            if (arg.AllowCache)
            {
                var fallbackValue = TimeSpan.Zero;
                if (arg.FallbackToCache >= 0)
                {
                    fallbackValue = TimeSpan.FromMilliseconds(arg.FallbackToCache);
                }

                // The request is passed as a factory, so the cache module decides whether the
                // network is hit.
                ICacheOperation<JToken> cacheOp = Context.ResolveModule<Caching.ICacheModule>().Get(cacheKey, t => request (requesturl, timeout, cToken));

                result = await cacheOp.TryGet (fallbackValue);
            }
            else
            {
                // Without AllowCache the network is always used, and the result is still written
                // to the cache under the same key for later cached calls.
                result = await request(requesturl, timeout, cToken);
                await Context.ResolveModule<Caching.ICacheModule>().Set (cacheKey, result);
            }
            logger.Trace(() => $"{method} {requesturl}:\r\n{result}");
            // The single element is the parsed JSON, or null when nothing was obtained.
            return new JToken[] { result };
        }


        async Task<object[]> AlertApiFunc(AlertFuncData arg)
        {
            var title = arg.Title;
            var message = arg.Message;

            // An empty title is passed as null to the dialog.
            if(string.IsNullOrEmpty(title))
            {
                title = null;
            }

            await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(message, title);

            return new object[] { true };
        }

        async Task<object[]> ConfirmApiFunc(AlertFuncData arg)
        {
            var title = arg.Title;
            // Message, title and button labels are looked up in Catalog; empty results become null
            // so the dialog uses its own defaults.
            var message = Catalog.GetValue(arg.Message)??"";
            string ok = null, cancel = null;
            if (!string.IsNullOrEmpty (arg.Title))
                title = Catalog.GetValue(arg.Title) ?? "";
            if (!string.IsNullOrEmpty(arg.Ok))
                ok = Catalog.GetValue(arg.Ok) ?? "";
            if (!string.IsNullOrEmpty(arg.Cancel))
                cancel = Catalog.GetValue(arg.Cancel) ?? "";

            if (string.IsNullOrEmpty(title))
            {
                title = null;
            }
            if (string.IsNullOrEmpty(ok))
            {
                ok = null;
            }
            if (string.IsNullOrEmpty (cancel))
            {
                cancel = null;
            }

            var result = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(message, title, ok, cancel);

            // The single element is the user's choice as a bool.
            return new object[] { result };
        }

        class StatusFuncData
        {
            public bool Busy { get; set;}
        }

        async Task<object[]> StatusApiFunc(StatusFuncData arg)
        {
            // Runs on the UI thread; the null checks keep at most one busy dialog open, and
            // repeated busy or idle calls change nothing.
            FireOnMainThread(()=>
                {
                    if(arg.Busy && loaderStatus == null)
                        loaderStatus = Acr.UserDialogs.UserDialogs.Instance.Loading();
                    
                    if(!arg.Busy && loaderStatus != null)
                    {
                        loaderStatus.Dispose();
                        loaderStatus = null;
                    }
                });
            await Task.Yield ();

            return new object[] { true };
        }

	    Task<object[]> NavigateApiFunc(string pageId)
	    {
            // Navigation is queued on the UI thread and not awaited, so the caller gets null at
            // once.
            FireOnMainThread(async ()=> await Context.ResolveModule<NavigationPages>().NavigatePage(pageId, Navigator));

		    return Task.FromResult<object[]>(null);
	    }

		/// <summary>
		/// Queues the action on the Xamarin dispatcher scheduler and returns without waiting for it
		/// to run.
		/// </summary>
		private void FireOnMainThread(Action action)
		{
			System.Reactive.Concurrency.Scheduler.Schedule(Xam.Reactive.Concurrency.XamarinDispatcherScheduler.Current, action);
		}
    }

}
