using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace EventsApp.Views
{
    /// <summary>
    /// Web view for the HTML pages, the embedded web apps and the sign-in pages. It shows Html
    /// against BaseUrl, or BaseUrl itself when OpenExternalUrl is set; links go to OpenUrlCommand;
    /// page scripts call the registered native functions through the bridge message
    /// {"a": name, "d": data, "c": callback index} and get the results back in NativeFuncs[c].
    /// </summary>
    public class HybridWebView : WebView
    {
        public static readonly BindableProperty HtmlProperty = BindableProperty.Create(nameof(Html), typeof(string), typeof(HybridWebView), null, propertyChanged: OnContentChanged);
        public static readonly BindableProperty BaseUrlProperty = BindableProperty.Create(nameof(BaseUrl), typeof(string), typeof(HybridWebView), null, propertyChanged: OnContentChanged);
        public static readonly BindableProperty ReloadRequestProperty = BindableProperty.Create(nameof(ReloadRequest), typeof(DateTime), typeof(HybridWebView), default(DateTime), propertyChanged: OnContentChanged);
        public static readonly BindableProperty OpenExternalUrlProperty = BindableProperty.Create(nameof(OpenExternalUrl), typeof(bool), typeof(HybridWebView), false, propertyChanged: OnContentChanged);
        public static readonly BindableProperty OpenUrlCommandProperty = BindableProperty.Create(nameof(OpenUrlCommand), typeof(ICommand), typeof(HybridWebView), null);

        readonly Dictionary<string, Func<string, Task<object[]>>> functions = new Dictionary<string, Func<string, Task<object[]>>>();
        readonly List<Regex> registeredUrls = new List<Regex>();

        public string Html { get => (string)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
        public string BaseUrl { get => (string)GetValue(BaseUrlProperty); set => SetValue(BaseUrlProperty, value); }
        public DateTime ReloadRequest { get => (DateTime)GetValue(ReloadRequestProperty); set => SetValue(ReloadRequestProperty, value); }
        public bool OpenExternalUrl { get => (bool)GetValue(OpenExternalUrlProperty); set => SetValue(OpenExternalUrlProperty, value); }
        public ICommand OpenUrlCommand { get => (ICommand)GetValue(OpenUrlCommandProperty); set => SetValue(OpenUrlCommandProperty, value); }

        /// <summary>Set by the platform view: runs a script in the page.</summary>
        public EventHandler<string> JavaScriptLoadRequested { get; set; }

        public Action OnStartLoad { get; set; }
        public Action OnFinishLoad { get; set; }

        public HybridWebView()
        {
            // A page going to a registered URL (a sign-in callback) is stopped and handed to OpenUrl.
            Navigating += (sender, e) =>
            {
                if (IsRegisteredUrl(e.Url))
                {
                    e.Cancel = true;
                    OpenUrl(e.Url);
                }
            };
        }

        static void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (HybridWebView)bindable;
            if (view.OpenExternalUrl)
            {
                if (!string.IsNullOrEmpty(view.BaseUrl))
                    view.Source = new UrlWebViewSource { Url = view.BaseUrl };
            }
            else if (!string.IsNullOrEmpty(view.Html) && !string.IsNullOrEmpty(view.BaseUrl))
            {
                view.Source = new HtmlWebViewSource { Html = view.Html, BaseUrl = view.BaseUrl };
            }
        }

        public void StartLoading() => OnStartLoad?.Invoke();

        public void FinishLoading() => OnFinishLoad?.Invoke();

        public void AddRegisteredUrl(string pattern) => registeredUrls.Add(new Regex(pattern));

        public bool IsRegisteredUrl(string url) => registeredUrls.Any(r => r.IsMatch(url));

        /// <summary>A link the page follows goes to the view model's command.</summary>
        public void OpenUrl(string url) => OpenUrlCommand.Execute(url);

        public void RegisterNativeFunction(string name, Func<string, Task<object[]>> function) => functions[name] = function;

        public void RemoveAllFunctions() => functions.Clear();

        public bool TryGetAction(string name, out Func<string, Task<object[]>> action) => functions.TryGetValue(name, out action);

        public void InjectJavaScript(string script)
        {
            if (JavaScriptLoadRequested != null)
                JavaScriptLoadRequested(this, script);
            else
                Eval(script);
        }

        /// <summary>
        /// A bridge call from the page: runs the named function with the data and, when the call
        /// carries a callback index, hands the results to that callback.
        /// </summary>
        public async void MessageReceived(string message)
        {
            var call = JObject.Parse(message);
            var data = call["d"];
            var raw = data == null ? null : data.Type == JTokenType.String ? (string)data : data.ToString(Formatting.None);
            if (!TryGetAction((string)call["a"], out var action))
                return;

            var results = await action(raw);
            var callback = call["c"];
            if (callback != null && callback.Type != JTokenType.Null)
            {
                var args = string.Join(",", (results ?? new object[0]).Select(r => JsonConvert.SerializeObject(r)));
                Device.BeginInvokeOnMainThread(() => InjectJavaScript($"NativeFuncs[{(int)callback}]({args});"));
            }
        }

        /// <summary>
        /// Drops the platform link and the registered functions when the page goes away.
        /// </summary>
        public void Cleanup()
        {
            JavaScriptLoadRequested = null;
            functions.Clear();
        }
    }
}
