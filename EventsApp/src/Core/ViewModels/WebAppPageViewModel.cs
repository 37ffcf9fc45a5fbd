/*
 * Hosts a web page served by the internal server and exposes named native functions that the page
 * can call. The constructor builds BaseUrl from the page payload's entry point and query string,
 * and it registers the functions in NativeFuncs. Each function takes a raw string, usually JSON,
 * blocks until its async handler finishes, and returns an object array; a failure comes back as an
 * array holding the innermost exception's details. UI work from these handlers goes through
 * BeginInvokeOnMainThread, which the hosting view must set. StartLoading and StopLoading feed a
 * subject that drives the debounced IsLoading flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore;
using CYTERIA;
using AppCore.Interfaces;
using Caching;
using EventsApp.Core.Modules;
using EventsApp.Core.Modules.WebServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo.Navigation;
using ReactiveUI;
using Xam.Reactive.Concurrency;

namespace EventsApp.Core.ViewModels
{
    public class WebAppPageViewModel : BaseViewModel
    {
        private bool _openExtranalUrl;
        private ObservableAsPropertyHelper<bool> isLoading;

        public AppPagesModule.AppPage Page { get; set; }

        /// <summary>
        /// Defaults to a no-op, so status dialogs and navigation requested by the page do nothing
        /// until the host assigns a real dispatcher.
        /// </summary>
        public Action<Action> BeginInvokeOnMainThread { get; set; } = action =>
        {
        };

        public bool OpenExternalUrl
        {
            get => _openExtranalUrl;
            set => this.RaiseAndSetIfChanged(ref _openExtranalUrl, value);
        }

        public bool IsLoading
        {
            get => isLoading.Value;
        }

        private string baseUrl;
        public string BaseUrl
        {
            get => baseUrl;
            set
            {
                this.RaiseAndSetIfChanged(ref baseUrl, value); 
            }
        }
        /// <summary>
        /// Maps a function name such as "rest" or "alert" to a handler that receives the raw
        /// argument string.
        /// </summary>
        private IReadOnlyDictionary<string, Func<string, object[]>> nativeFuncs;
        public IReadOnlyDictionary<string, Func<string, object[]>> NativeFuncs
        {
            get => nativeFuncs;
            set => this.RaiseAndSetIfChanged(ref nativeFuncs, value);
        }

        public ILocalMachineAppModule LocalMachine { get; set; }

        public IAppContentModule Contents { get; set; }

        public ICommand OpenUrlCommand { get; set; }

        /// <summary>
        /// Not set here; the "calendar" function dereferences it, and a null value would surface as
        /// an exception result from CallFunc.
        /// </summary>
        public ICalendarService CalendarS { get; set; }

        public WebAppPageViewModel(IAppCoreContext context, AppPagesModule.AppPage page) : base(context)
        {
            Page = page;
            OpenExternalUrl = false;

            // The `as` casts leave these properties null if the resolved module does not implement
            // the interface.
            LocalMachine = Context.ResolveModule(typeof(ILocalMachineAppModule)) as ILocalMachineAppModule;
            Contents = Context.ResolveModule(typeof(IAppContentModule)) as IAppContentModule;

            Title = page.Title;

            OpenUrlCommand = ReactiveCommand.CreateFromTask<string>(
                (url, ct) => Pages.NavigatePage(url, Navigator)
            );

            // Normalises the query string to carry exactly one leading '?', or to be empty. For
            // example, "a=1" and "?a=1" both become "?a=1".
            var qs = page.Payload["querystring"]?.ToString();
            qs = (qs ?? "").TrimStart('?');
            if (!string.IsNullOrEmpty(qs))
            {
                qs = "?" + qs;
            }
            BaseUrl = InternalServerModule.RootUri.TrimEnd('/') + "/" + (page.Payload["entrypoint"]?.ToString() ?? "").TrimStart('/') + qs;

            // True shows at once, while false waits 500 ms; Switch drops a pending false when a
            // new true arrives, so a quick stop-then-start never blinks the indicator off. The
            // property starts as false and updates on the Xamarin dispatcher.
            isLoading = loadingSubject
                .Select(loading => loading ? Observable.Return(true) : Observable.Return(false).Delay(TimeSpan.FromMilliseconds(500)))
                .Switch()
                .DistinctUntilChanged()
                .ToProperty(this, vm => vm.IsLoading, false, false, XamarinDispatcherScheduler.Current);

            // Register local functions
            RegisterApiFunctions();
        }


        private ISubject<bool> loadingSubject = new Subject<bool>();

        public void StopLoading()
        {
            loadingSubject.OnNext(false);
        }

        public void StartLoading()
        {
            loadingSubject.OnNext(true);
        }

        public override Task Disappearing()
        {
            return base.Disappearing();
        }

        /// <summary>
        /// Typed entries deserialize the JSON argument into their data class. The string-based ones
        /// pass the raw text, with null replaced by "" for popToRoot, page, context and pop.
        /// </summary>
        private void RegisterApiFunctions()
        {
            var nativeFuncs = new Dictionary<string, Func<string, object[]>>
            {
                ["rest"] = (string rawdata) =>
                {
                    return CallFunc<RestFuncData>(rawdata, RestApiFunc);
                },
                ["navigate"] = (string rawdata) =>
                {
                    return CallFunc(rawdata, NavigateApiFunc);
                },
                ["pushPage"] = (string rawdata) =>
                {
                    return CallFunc<AppPagesModule.AppPage>(rawdata, PushPageApiFunc);
                },
                ["popToRoot"] = (string rawdata) =>
                {
                    return CallFunc(rawdata ?? "", PopToRootApiFunc);
                },
                ["page"] = (string rawdata) =>
                {
                    return CallFunc(rawdata ?? "", PageApiFunc);
                },
                ["context"] = (string rawdata) =>
                {
                    return CallFunc(rawdata ?? "", ContextApiFunc);
                },
                ["pop"] = (string rawdata) =>
                {
                    return CallFunc(rawdata ?? "", PopApiFunc);
                },
                ["alert"] = (string rawdata) =>
                {
                    return CallFunc<AlertFuncData>(rawdata, AlertApiFunc);
                },
                ["confirm"] = (string rawdata) =>
                {
                    return CallFunc<AlertFuncData>(rawdata, ConfirmApiFunc);
                },
                ["status"] = (string rawdata) =>
                {
                    return CallFunc<StatusFuncData>(rawdata, StatusApiFunc);
                },
                ["calendar"] = (string rawdata) =>
                {
                    return CallFunc<CalendarFuncData>(rawdata, CalendarApiFunc);
                }
            };

            NativeFuncs = new ReadOnlyDictionary<string, Func<string, object[]>>(nativeFuncs);
        }

        /// <summary>
        /// Runs the handler on the thread pool and blocks the caller on Result, so the handler's
        /// continuations never need the calling thread. A fault arrives as an AggregateException;
        /// the loop digs to the innermost exception, so an AggregateException wrapping a
        /// WebException reports the WebException's type and message.
        /// </summary>
        private object[] CallFunc(string rawdata, Func<string, Task<object[]>> asyncFunc)
        {
            var result = Task.Run(
                    () => asyncFunc.Invoke(rawdata)
                )
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        Exception ex = t.Exception;
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }
                        return new object[] { new { exception = ex, exceptionType = ex.GetType().Name, message = ex.Message } };
                    }
                    return t.Result;
                }).Result;

            return result;
        }

        /// <summary>
        /// Deserialization happens inside Task.Run, so malformed JSON is returned as an exception
        /// result too, instead of being thrown to the caller.
        /// </summary>
        private object[] CallFunc<T>(string rawdata, Func<T, Task<object[]>> asyncFunc)
        {
            var result = Task.Run(
                    () => asyncFunc.Invoke(JsonConvert.DeserializeObject<T>(rawdata))
                )
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        Exception ex = t.Exception;
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }
                        return new object[] { new { exception = ex, exceptionType = ex.GetType().Name, message = ex.Message } };
                    }
                    return t.Result;
                }).Result;

            return result;
        }

        private class RestFuncData
        {
            public string Url { get; set; }
            public bool AllowCache { get; set; }
            /// <summary>
            /// Negative FallbackToCache becomes a zero wait when the value is passed to TryGet.
            /// </summary>
            public int FallbackToCache { get; set; } = -1; // Ignored if AllowCache = false, otherwise = milliseconds
            public int TimeoutMs { get; set; } = -1; // -1 = default value, 0 = no timeout, otherwise = milliseconds
            public string Method { get; set; }
            public string Body { get; set; }
            public string CacheKey { get; set; }
        }
        /// <summary>
        /// Performs an HTTP call through the REST module, optionally through the cache, and returns
        /// the parsed JSON as the only array element.
        /// </summary>
        private async Task<object[]> RestApiFunc(RestFuncData arg)
        {
            if (string.IsNullOrEmpty(arg.Method))
            {
                arg.Method = "GET";
            }
            HttpMethod method = new HttpMethod(arg.Method);

            string sep = "?";
            // Picks the separator for the channel parameter. "api/items?x=1" becomes
            // "api/items?x=1&channel=<current channel>", while absolute http or https URLs are
            // left unchanged.
            if (arg.Url.Contains("?"))
            {
                sep = "&";
            }
            string requesturl = arg.Url;
            if (!requesturl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !requesturl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                requesturl = requesturl + sep + "channel=" + Context.ResolveModule<AppPagesModule.AppPagesModule>().CurrentChannel;
            }

            // Without TimeoutMs the limit is 10 s; TimeoutMs of 0 reaches the request as 0, which
            // skips TimeoutAfter entirely.
            int timeout = 10000;
            if (arg.TimeoutMs >= 0)
            {
                timeout = arg.TimeoutMs;
            }

            // Fails fast with a ConnectFailure WebException when offline, and rethrows the REST
            // module's own exception on an unsuccessful response.
            Func<string, int, Task<JToken>> request = async (url, tout) =>
            {
                // Check network before request
                var connstatus = await LocalMachine.CheckConnectivity();
                if (connstatus == ConnectivityStatus.NotConnected)
                {
                    throw new WebException("Network Unavailable", WebExceptionStatus.ConnectFailure);
                }

                Task<AppCore.Interfaces.RestResponse> task = Context.ResolveModule<IRestAppModule>().Send(url, method, arg.Body);
                if (tout > 0)
                {
                    task = task.TimeoutAfter(tout);
                }

                var res = await task;
                var restResult = res;
                if (!restResult.Success)
                {
                    throw restResult.Exception;
                }
                return JsonConvert.DeserializeObject<JToken>(restResult.Content);
            };

            JToken result = null;
            var cacheKey = arg.CacheKey;
            if (string.IsNullOrEmpty(cacheKey))
            {
                // The default key is a hash of the final URL, channel included, so the same path
                // under different channels caches separately.
                cacheKey = Context.ResolveModule<IAppAuthModule>().MD5(requesturl);
            }
            if (arg.AllowCache)
            {
                TimeSpan tout = TimeSpan.Zero;
                if (arg.FallbackToCache >= 0) tout = TimeSpan.FromMilliseconds(arg.FallbackToCache);
                // With caching allowed, the cache module runs the request as its factory under
                // this key, given the fallback wait as a TimeSpan.
                result = await Context.ResolveModule<ICacheModule>()
                    .Get<JToken>(cacheKey, (ct) => request(requesturl, timeout))
                    .TryGet(tout);
            }
            else
            {
                result = await request(requesturl, timeout);
                // An uncached call still stores its result under the key, so later calls that
                // allow caching can reuse it.
                await Context.ResolveModule<ICacheModule>().Set(cacheKey, result);
            }

            logger.Trace(() => $"{method} {requesturl}:\r\n{result}");

            return new JToken[] { result };
        }

        private class AlertFuncData
        {
            public string Title { get; set; }
            public string Message { get; set; }
            public string Ok { get; set; }
            public string Cancel { get; set; }
        }
        /// <summary>
        /// Shows the message exactly as given, without catalog lookup; an empty title becomes null,
        /// which leaves the dialog without a title.
        /// </summary>
        private async Task<object[]> AlertApiFunc(AlertFuncData arg)
        {
            string title = arg.Title;
            string message = arg.Message;

            if (string.IsNullOrEmpty(title))
            {
                title = null;
            }

            await UserDialogs.Instance.AlertAsync(message, title);
            return new object[] { true };
        }
        /// <summary>
        /// Every text goes through the catalog. Empty or missing title, OK and cancel values become
        /// null, so the dialog library uses its defaults. The result is the user's choice.
        /// </summary>
        private async Task<object[]> ConfirmApiFunc(AlertFuncData arg)
        {
            string message = Catalog.GetValue(arg.Message) ?? "";
            string title = null;
            string ok = null;
            string cancel = null;

            if (!string.IsNullOrEmpty(arg.Title))
            {
                title = Catalog.GetValue(arg.Title) ?? "";
            }
            if (!string.IsNullOrEmpty(arg.Ok))
            {
                ok = Catalog.GetValue(arg.Ok) ?? "";
            }
            if (!string.IsNullOrEmpty(arg.Cancel))
            {
                cancel = Catalog.GetValue(arg.Cancel) ?? "";
            }

            if (string.IsNullOrEmpty(title))
            {
                title = null;
            }
            if (string.IsNullOrEmpty(ok))
            {
                ok = null;
            }
            if (string.IsNullOrEmpty(cancel))
            {
                cancel = null;
            }

            bool result = await UserDialogs.Instance.ConfirmAsync(message, title, ok, cancel);
            return new object[] { result };
        }

        private class StatusFuncData
        {
            public bool Busy { get; set; }
        }
        /// <summary>
        /// At most one loading dialog exists at a time: repeated Busy=true calls do not stack, and
        /// Busy=false disposes it. The field is only changed inside the main-thread action.
        /// </summary>
        private IDisposable loaderStatus = null;
        private async Task<object[]> StatusApiFunc(StatusFuncData arg)
        {
            FireOnMainThread(() =>
            {
                if (arg.Busy && loaderStatus == null)
                {
                    loaderStatus = UserDialogs.Instance.Loading();
                }
                if (!arg.Busy && loaderStatus != null)
                {
                    loaderStatus.Dispose();
                    loaderStatus = null;
                }
            });

            // Returns true before the main-thread action has necessarily run.
            await Task.Yield();
            return new object[] { true };
        }

        /// <summary>
        /// Shared empty array returned by the navigation functions.
        /// </summary>
        private static object[] EMPTY_RESULT = new object[0];

        /// <summary>
        /// Navigation is dispatched after a 100 ms delay, so the page gets its empty result before
        /// navigation starts.
        /// </summary>
        private async Task<object[]> NavigateApiFunc(string pageId)
        {
            FireOnMainThread(async () =>
            {
                await Context.ResolveModule<NavigationPages>().NavigatePage(pageId, this.Navigator);
            }, true);
            return EMPTY_RESULT;
        }
        
        private async Task<object[]> PushPageApiFunc(AppPagesModule.AppPage page)
        {
            FireOnMainThread(async () =>
            {
                await Context.ResolveModule<NavigationPages>().NavigateToAppPage(page, this.Navigator);
            }, true);
            return EMPTY_RESULT;
        }

        private async Task<object[]> PopToRootApiFunc(string dummy)
        {
            FireOnMainThread(() =>
            {
                Navigator.PopToRootAsync();
            }, true);
            return EMPTY_RESULT;
        }

        /// <summary>
        /// Returns the page and the context objects themselves for the caller to serialize.
        /// </summary>
        private async Task<object[]> PageApiFunc(string dummy)
        {
            return new object[] { Page };
        }

        private async Task<object[]> ContextApiFunc(string dummy)
        {
            return new object[] { Context };
        }

        /// <summary>
        /// Unlike the other navigation functions, this returns null rather than an empty array.
        /// </summary>
        private async Task<object[]> PopApiFunc(string dummy)
        {
            FireOnMainThread(() =>
            {
                Navigator.PopAsync();
            }, true);
            return null;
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
        /// With Remove set, only Id is used; otherwise all fields build the calendar entry. The
        /// returned value is the service's success flag.
        /// </summary>
        private async Task<object[]> CalendarApiFunc(CalendarFuncData arg)
        {
            bool res = false;
            if (!arg.Remove)
            {
                CalendarModel model = new CalendarModel()
                {
                    ID = arg.Id,
                    Title = arg.Title,
                    StartDate = arg.StartDate,
                    EndDate = arg.EndDate,
                    Location = arg.Place
                };

                res = await CalendarS.AddToCalendar(model);
            }
            else
            {
                res = await CalendarS.RemoveFromCalendar(arg.Id);
            }
            return new object[] { res };
        }

        private void FireOnMainThread(Action action, bool delayed = false)
        {
            if (delayed)
            {
                // Waits 100 ms on a timer before dispatching, so the calling handler has already
                // returned. Neither branch waits for the action to finish.
                Task.Delay(100).ContinueWith(_ => BeginInvokeOnMainThread(action));
            }
            else
            {
                BeginInvokeOnMainThread(action);
            }
        }
    }
}
