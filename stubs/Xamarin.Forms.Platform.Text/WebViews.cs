// Stand-in for a web view renderer (no Linux platform is served): a WebView's Source is
// "loaded" by raising Navigating, then Navigated, as a phone's web view would.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Text
{
    public static class WebViews
    {
        private const int MaxRedirects = 10;
        private static HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>Forgets the cookies the web views were given (a phone's browser cache clear).</summary>
        public static void ClearCookies() => http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>
        /// Acts as the view's renderer: loads its Source now and whenever it changes. The screen
        /// (or a test) calls this for each WebView it shows.
        /// </summary>
        public static void Attach(WebView view)
        {
            view.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName)
                    view.Source?.Load(new Loader(view));
            };
            view.Source?.Load(new Loader(view));
        }

        /// <summary>
        /// Goes to the URL as a user's link would: Navigating (which may cancel) for the URL and for
        /// each redirect the server answers, then Navigated with Success, or Failure when the page
        /// can't be had. http(s) pages on this machine are fetched (no page is fetched from another
        /// host: this machine reaches none); about: pages succeed; other schemes fail.
        /// </summary>
        public static async Task<WebNavigationResult> NavigateAsync(WebView view, string url, bool fetch = true)
        {
            var controller = (IWebViewController)view;
            for (var hop = 0; hop <= MaxRedirects; hop++)
            {
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, view.Source, url);
                await Platform.Invoke(() => { controller.SendNavigating(navigating); return Task.CompletedTask; });
                if (navigating.Cancel)
                    return WebNavigationResult.Cancel;

                var result = WebNavigationResult.Success;
                var web = Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https");
                if (fetch && web && !uri.IsLoopback)
                {
                    Screen.Notice($"Web page not fetched (not on this machine): {url}");
                    result = WebNavigationResult.Failure;
                }
                else if (fetch && web)
                {
                    try
                    {
                        using (var response = await http.GetAsync(uri))
                        {
                            var status = (int)response.StatusCode;
                            if (status >= 300 && status < 400 && response.Headers.Location != null)
                            {
                                // An absolute Location is followed as the server wrote it (Uri would add a '/' to eventsapp://signin?code=).
                                var location = response.Headers.Location;
                                url = location.IsAbsoluteUri ? location.OriginalString : new Uri(uri, location).ToString();
                                continue;
                            }
                            if (!response.IsSuccessStatusCode)
                                result = WebNavigationResult.Failure;
                        }
                    }
                    catch (HttpRequestException)
                    {
                        result = WebNavigationResult.Failure;
                    }
                }
                else if (fetch && !url.StartsWith("about:", StringComparison.Ordinal))
                {
                    result = WebNavigationResult.Failure;
                }

                var navigated = new WebNavigatedEventArgs(WebNavigationEvent.NewPage, view.Source, url, result);
                await Platform.Invoke(() => { controller.SendNavigated(navigated); return Task.CompletedTask; });
                return result;
            }
            return WebNavigationResult.Failure;
        }

        private class Loader : IWebViewDelegate
        {
            private readonly WebView view;

            public Loader(WebView view)
            {
                this.view = view;
            }

            public void LoadUrl(string url) => _ = NavigateAsync(view, url);

            // Inline HTML needs no fetch; it shows at its base URL.
            public void LoadHtml(string html, string baseUrl) => _ = NavigateAsync(view, baseUrl ?? "about:blank", false);
        }
    }
}
