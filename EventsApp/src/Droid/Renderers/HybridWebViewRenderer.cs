/*
 * Hosts a HybridWebView element inside an Android WebView and passes messages between page script
 * and .NET in both directions. When an element attaches, the renderer builds the native view once
 * and installs three objects. A Client decides where navigations go and reports page start and
 * finish. A ChromeClient handles console output, fullscreen video, progress and the image file
 * chooser. A SolveRio object is registered as "SolveRio", so script can post JSON strings that
 * arrive at the element's MessageReceived. HTML is loaded against a base URL after helper script
 * is spliced in, and native code runs script back in the page through Inject. Client and SolveRio
 * reach the renderer only through weak references.
 */
using System;
using System.Collections.Generic;
using EventsApp.Views;
using EventsApp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;
using Android.Webkit;
using Java.Interop;
using Android.Content;
using System.Threading.Tasks;

namespace EventsApp.Droid.Renderers
{
	public class HybridWebViewRenderer : ViewRenderer<HybridWebView, Android.Webkit.WebView>
	{
        /// <summary>
        /// The JavaScript call that the injected helpers make. Its "SolveRio" prefix must match the
        /// interface name registered in OnElementChanged and removed in HandleCleanup.
        /// </summary>
        const string NativeFuncCall = "SolveRio.call";
        /// <summary>
        /// Packs an action and its data into a JSON string of the form {a, d} and passes it to the
        /// bridge call.
        /// </summary>
        const string NativeFunction = "function Native(action, data){" + NativeFuncCall + "(JSON.stringify({ a: action, d: data }));}";

        /// <summary>
        /// Optional factory. When it is set, GetWebViewClient uses it instead of building a default
        /// Client, so other code can supply a subclass.
        /// </summary>
        public static Func<HybridWebViewRenderer, Client> GetWebViewClientDelegate;

        /// <summary>
        /// Optional factory for the chrome client. It receives only the renderer, so a custom
        /// ChromeClient has to fetch the element from the renderer itself.
        /// </summary>
        public static Func<HybridWebViewRenderer, ChromeClient> GetWebChromeClientDelegate;
        /// <summary>
        /// Hash of the last HTML handed to the WebView by reloadPage; it stays null until the first
        /// load and lets identical HTML be skipped.
        /// </summary>
        private ulong? lastHash;

        /// <summary>
        /// Called by Client when the native page finishes; it forwards to the element unless the
        /// renderer has already been detached.
        /// </summary>
        internal void OnPageFinished()
        {
            if (Element == null) return;            
            Element.OnFinishLoad();            
        }

        internal void OnPageStarted()
        {
            if (Element == null) return;
            Element.OnStartLoad();
        }

        /// <summary>
        /// Looks up an action the element registered under this name and awaits it with the raw
        /// data string; it does nothing when there is no element or no matching action.
        /// </summary>
        async Task TryInvoke(string function, string data)
        {
            if(Element != null &&
                Element.TryGetAction(function, out var nativeAction))
            {
                await nativeAction(data);
            }
        }

        /// <summary>
        /// Keeps the measured width but requests a height of 0, so the view's height has to come
        /// from the Forms layout rather than from the web content.
        /// </summary>
        public override SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
        {
            SizeRequest sizeRequest = base.GetDesiredSize(widthConstraint, heightConstraint);
            sizeRequest.Request = new Size(sizeRequest.Request.Width, 0);
            return sizeRequest;
        }

        public HybridWebViewRenderer(Context context) : base(context)
		{
		}

        /// <summary>
        /// Called from OnElementChanged before the native control exists, so a default Client is
        /// bound to the element that is being attached.
        /// </summary>
        protected virtual Client GetWebViewClient()
        {
            if (GetWebViewClientDelegate == null)
                return new Client(this, Element);
            return GetWebViewClientDelegate(this);
        }

        protected virtual ChromeClient GetWebChromeClient(HybridWebView crossView)
        {
            if (GetWebChromeClientDelegate == null)
                return new ChromeClient(Context, crossView);
            return GetWebChromeClientDelegate(this);
        }

        /// <summary>
        /// Html changes go through reloadPage, which skips unchanged content. A ReloadRequest
        /// change forces a reload only when the new value is not default(DateTime), so resetting it
        /// to default does not reload the page.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == HybridWebView.HtmlProperty.PropertyName)
            {
                reloadPage(Element);
            }

            if(e.PropertyName == nameof(HybridWebView.ReloadRequest))
            {
                if(((sender as HybridWebView)?.ReloadRequest ?? default(DateTime)) != default(DateTime))
                {
                    reloadPage(Element, true);
                }
            }
        }

        /// <summary>
        /// The native WebView is created only when Control is null, so the same WebView is reused
        /// when one element replaces another.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<HybridWebView> e)
        {
            base.OnElementChanged(e);

            // Removes the bridge and cleans up the old element so that script in the page can no
            // longer reach it.
            if (e.OldElement != null)
            {
                Control.RemoveJavascriptInterface("SolveRio");
                var hybridWebView = e.OldElement as HybridWebView;
                hybridWebView.Cleanup();
            }

            if (e.NewElement != null)
            {
				if (Control == null)
				{
					var webView = new Android.Webkit.WebView(Context);
					// JavaScript and DOM storage are needed by the injected helpers. File URLs
					// cannot reach other files or origins. The transparent background lets the
					// Forms background show through.
					webView.Settings.JavaScriptEnabled = true;
					webView.Settings.DomStorageEnabled = true;
                    webView.Settings.UseWideViewPort = true;
                    webView.Settings.LoadWithOverviewMode = false;
                    webView.Settings.AllowFileAccessFromFileURLs = false;
                    webView.Settings.AllowUniversalAccessFromFileURLs = false;
                    webView.SetBackgroundColor(Color.Transparent.ToAndroid());
                    webView.SetWebViewClient(GetWebViewClient());
					webView.SetWebChromeClient(GetWebChromeClient(e.NewElement));
                    // Zoom gestures are enabled while the on-screen zoom buttons stay hidden.
                    webView.Settings.SetSupportZoom(true);
                    webView.Settings.BuiltInZoomControls = true;
                    webView.Settings.DisplayZoomControls = false;
                    // Android exposes an added interface only to pages loaded afterwards, so it is
                    // registered here, before any LoadUrl or LoadData call.
                    webView.AddJavascriptInterface(new SolveRio(this), "SolveRio");
					SetNativeControl(webView);
					webView.LayoutParameters = new Android.Views.ViewGroup.LayoutParams(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.MatchParent);
				}

                // Assignment replaces any earlier handler, so script requests from the element
                // always run through this renderer's Inject.
                e.NewElement.JavaScriptLoadRequested = OnInjectRequest;

                // In external mode the WebView navigates straight to BaseUrl and ignores Html; the
                // handle check avoids touching a disposed Java peer.
                if (Element.OpenExternalUrl)
                {
                    if (Control != null && Control.Handle != IntPtr.Zero)
                        Control.LoadUrl(Element.BaseUrl);
                }
                else
                {
                    // reloadPage does nothing unless both Html and BaseUrl are non-empty, so an
                    // element without content leaves the view blank.
                    reloadPage(Element);
                }
            }
        }

        void reloadPage(HybridWebView element, bool force = false)
        {
            if (!string.IsNullOrEmpty(element.Html) && !string.IsNullOrEmpty(element.BaseUrl))
            {
                var currentHash = Helper.CalculateHash(element.Html);
                if (!force && lastHash.HasValue && lastHash.Value == currentHash)
                    return;
                lastHash = currentHash;
                string uriText = new Uri(element.BaseUrl).ToString().TrimEnd('/') + "/";
                Control.LoadDataWithBaseURL(uriText, PrepareHtml(element.Html), "text/html", "UTF-8", null);
            }
        }

        /// <summary>
        /// The helper script is inserted just before the last "&lt;/html", found without regard to
        /// case. HTML that lacks that tag, or null HTML, is returned unchanged, so such pages get
        /// no Native or NativeFunc helpers.
        /// </summary>
        string PrepareHtml(string html)
        {
            var i = html?.LastIndexOf("</html", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (i >= 0)
            {
                // NativeFunc stores the callback in NativeFuncs and sends its index as c. Because
                // push returns the new length, the first callback gets index 0. Once the helpers
                // exist, the page's own NativeFuncsReady is called if the page defined one.
                var insert = "\n<script>\n" +
                    "\tNativeFuncs = [];\n" +
                    "\tfunction NativeFunc(action, data, callback){\n" +
                    "\t\tvar callbackIdx = NativeFuncs.push(callback) - 1;\n" +
                    "\t\t" + NativeFuncCall + "(JSON.stringify({ a: action, d: data, c: callbackIdx }));\n" +
                    "\t}\n" +
                    "\t\n" +
                    "\tfunction Native(action, data){ \n" +
                    "\t\t" + NativeFuncCall + "(JSON.stringify({ a: action, d: data })); \n" +
                    "\t}\n" +
                    "\t\n" +
                    "\tif (typeof(window.NativeFuncsReady) !== 'undefined') { \n\t\twindow.NativeFuncsReady(); \n\t}\n</script>\n";
                return html.Insert(i, insert);
            }
            return html;
        }

        void OnInjectRequest(object sender, string script)
        {
            Inject(script);
        }

        /// <summary>
        /// WebView calls are marshalled onto the main thread. The script runs through a javascript:
        /// URL and is dropped silently if the control is gone.
        /// </summary>
        public void Inject(string script)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Control != null && Control.Handle != IntPtr.Zero)
                    Control.LoadUrl($"javascript: {script}");
            });
        }

        /// <summary>
        /// Detaches both clients and the bridge so the WebView stops calling into this renderer.
        /// </summary>
        public void HandleCleanup()
        {
            if (Control == null) return;
            Control.SetWebViewClient(null);
            Control.SetWebChromeClient(null);
            Control.RemoveJavascriptInterface("SolveRio");
        }
    }

    /// <summary>
    /// The Java-visible object that page script calls. It holds the renderer weakly so that the
    /// WebView's reference does not keep the renderer alive.
    /// </summary>
    public class SolveRio : Java.Lang.Object
    {
		readonly System.WeakReference<HybridWebViewRenderer> webHybrid;

		public SolveRio(HybridWebViewRenderer webHybrid)
        {
            this.webHybrid = new System.WeakReference<HybridWebViewRenderer>(webHybrid);
        }

        /// <summary>
        /// JavascriptInterface and Export("call") expose this method to script as SolveRio.call.
        /// Android runs such calls on a background thread, not the UI thread.
        /// </summary>
        [Android.Webkit.JavascriptInterface]
        [Export("call")]
        public void Call(string message)
        {
            // If the renderer has been collected or has no element, the message is dropped.
            if (webHybrid != null && webHybrid.TryGetTarget(out var hybrid))
            {
                hybrid.Element?.MessageReceived(message);
            }
        }
	}
    public class ChromeClient : Android.Webkit.WebChromeClient
    {
        /// <summary>
        /// Fullscreen video state: the shown view and its callback, plus the original UI visibility
        /// and orientation, which are restored when the video is hidden.
        /// </summary>
        private Android.Views.View mCustomView;
        private Android.Webkit.WebChromeClient.ICustomViewCallback mCustomViewCallback;
        protected Android.Widget.FrameLayout mFullscreenContainer;
        private Android.Content.PM.ScreenOrientation mOriginalOrientation;
        private Android.Views.StatusBarVisibility mOriginalSystemUiVisibility;
        /// <summary>
        /// The pending file chooser callback, together with the file URI that the camera writes to.
        /// </summary>
        private Android.Webkit.IValueCallback mUploadMessage;
        private Android.Net.Uri mCapturedImageURI;
        private Android.App.Activity ctx;
        private HybridWebView crossView;
        /// <summary>
        /// Answers every geolocation prompt with allow, passing false for retain so the decision is
        /// not remembered.
        /// </summary>
        public override void OnGeolocationPermissionsShowPrompt(string origin, Android.Webkit.GeolocationPermissions.ICallback callback)
        {
            callback.Invoke(origin, true, false);
        }

        AppCore.Logging.ILog logger = AppCore.Logging.LogProvider.GetCurrentClassLogger();

        /// <summary>
        /// The context is kept only if it is an Activity; the fullscreen handling works through its
        /// window and orientation.
        /// </summary>
        public ChromeClient(Context ctx, HybridWebView crossView)
        {
            this.ctx = ctx as Android.App.Activity;
            this.crossView = crossView;
        }

        /// <summary>
        /// Sends page console output to the app log. Returning true marks each message as handled.
        /// </summary>
        public override bool OnConsoleMessage(ConsoleMessage cm)
        {
            logger?.Info(cm.Message() + " -- From line " + cm.LineNumber() + " of " + cm.SourceId());
            return true;
        }

        /// <summary>
        /// Supplies a poster bitmap, decoded from a fixed resource id, only while a custom view is
        /// showing; otherwise it returns null.
        /// </summary>
        public Android.Graphics.Bitmap getDefaultVideoPoster()
        {
            if (mCustomView == null)
            {
                return null;
            }
            return Android.Graphics.BitmapFactory.DecodeResource(Android.App.Application.Context.Resources, 2130837573);
        }

        public override Android.Graphics.Bitmap DefaultVideoPoster
        {
            get
            {
                return getDefaultVideoPoster();
            }
        }

        /// <summary>
        /// Undoes OnShowCustomView. It removes the view, restores the saved UI visibility and
        /// orientation, tells the WebView through its callback, and shows the navigation bar again.
        /// </summary>
        public override void OnHideCustomView()
        {
            mCustomView.RemoveFromParent();
            mCustomView = null;
            ctx.Window.DecorView.SystemUiVisibility = mOriginalSystemUiVisibility;
            ctx.RequestedOrientation = mOriginalOrientation;
            mCustomViewCallback.OnCustomViewHidden();
            mCustomViewCallback = null;
            NavigationPage.SetHasNavigationBar((Application.Current.MainPage as NavigationPage)?.CurrentPage, true);
        }

        /// <summary>
        /// A second show request while a view is already up hides the current view instead of
        /// showing the new one. The original state is saved before the view is added full size (-1
        /// means match parent), fullscreen, in landscape and without the navigation bar.
        /// </summary>
        public override void OnShowCustomView(Android.Views.View paramView, ICustomViewCallback paramCustomViewCallback)
        {
            if (mCustomView != null)
            {
                OnHideCustomView();
                return;
            }
            mCustomView = paramView;
            mOriginalSystemUiVisibility = ctx.Window.DecorView.SystemUiVisibility;
            mOriginalOrientation = ctx.RequestedOrientation;
            mCustomViewCallback = paramCustomViewCallback;
            ((Android.Widget.FrameLayout)ctx.Window.DecorView).AddView(mCustomView, new Android.Widget.FrameLayout.LayoutParams(-1, -1));
            mCustomView.SetBackgroundColor(Android.Graphics.Color.Black);
            ctx.Window.DecorView.SystemUiVisibility = (Android.Views.StatusBarVisibility)Android.Views.SystemUiFlags.Fullscreen;
            ctx.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
            NavigationPage.SetHasNavigationBar((Application.Current.MainPage as NavigationPage)?.CurrentPage, false);
        }

        /// <summary>
        /// Copies the file into the MediaStore image collection with no title or description and
        /// returns the content URI it gets back.
        /// </summary>
        protected static Android.Net.Uri ConvertFileToContentUri(Android.Content.Context context, Java.IO.File file)
        {
            var resolver = context.ContentResolver;
            var path = file.AbsolutePath;
            string name = null;
            string description = null;
            var url = Android.Provider.MediaStore.Images.Media.InsertImage(resolver, path, name, description);

            return Android.Net.Uri.Parse(url);
        }

        /// <summary>
        /// Handles the chooser result. A gallery pick carries data.Data and is parsed with
        /// FileChooserParams.ParseResult. A camera shot leaves data.Data null, so the pre-made
        /// mCapturedImageURI is returned when the result is Ok, and null otherwise. The callback is
        /// cleared after delivery so each request is answered once.
        /// </summary>
        void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
        {
            if (data != null || mCapturedImageURI != null)
            {
                if (requestCode == FILECHOOSER_RESULTCODE)
                {
                    if (mUploadMessage == null || (data == null && mCapturedImageURI == null))
                        return;
                    if (data != null && data.Data!=null)
                    {
                        var cameraImageResults = Android.Webkit.WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data);
                        mUploadMessage.OnReceiveValue(cameraImageResults);
                    }
                    if (data?.Data == null && mCapturedImageURI != null)
                    {
                        var cameraImageResults = resultCode == Android.App.Result.Ok ? new[] { mCapturedImageURI } : null;
                        mUploadMessage.OnReceiveValue(cameraImageResults);
                    }
                    mUploadMessage = null;
                }
            }
            else {
                mUploadMessage.OnReceiveValue(null);
                mUploadMessage = null;
                mCapturedImageURI = null;
            }
        }

        /// <summary>
        /// If camera or storage permission is missing, both are requested without waiting for the
        /// answer, an alert is shown for each one denied, and null is returned, so the current
        /// chooser request is dropped. Otherwise it builds a camera intent that writes to
        /// mCapturedImageURI, which must already be set.
        /// </summary>
        async Task<Android.Content.Intent> CheckCameraAndGalleryPermissionAndGetIntent() {
            var permissionResult = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Camera);
            if (permissionResult != Plugin.Permissions.Abstractions.PermissionStatus.Granted || await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Storage) != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
            {
                Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Camera, Plugin.Permissions.Abstractions.Permission.Storage }).ContinueWith((Task<Dictionary<Plugin.Permissions.Abstractions.Permission, Plugin.Permissions.Abstractions.PermissionStatus>> permissionsResult) =>
                {
                    Dictionary<Plugin.Permissions.Abstractions.Permission, Plugin.Permissions.Abstractions.PermissionStatus> permissionResults = permissionsResult.Result;
                    if (permissionResults.ContainsKey(Plugin.Permissions.Abstractions.Permission.Camera) && permissionResults[Plugin.Permissions.Abstractions.Permission.Camera] == Plugin.Permissions.Abstractions.PermissionStatus.Denied)
                        Acr.UserDialogs.UserDialogs.Instance.Alert(TranslateExtension.CameraPermissionDeniedText);
                    if (permissionResults.ContainsKey(Plugin.Permissions.Abstractions.Permission.Storage) && permissionResults[Plugin.Permissions.Abstractions.Permission.Storage] == Plugin.Permissions.Abstractions.PermissionStatus.Denied)
                        Acr.UserDialogs.UserDialogs.Instance.Alert(TranslateExtension.GalleryPermissionDeniedText);
                });
                return null;
            }
            var intent = new Android.Content.Intent(Android.Provider.MediaStore.ActionImageCapture);
            intent.PutExtra(Android.Provider.MediaStore.ExtraOutput, mCapturedImageURI);
            return intent;
        }

        /// <summary>
        /// Request code passed to StartActivity and checked again in OnActivityResult.
        /// </summary>
        static int FILECHOOSER_RESULTCODE = 1;


        [Android.Runtime.Register("onShowFileChooser", "(Landroid/webkit/WebView;Landroid/webkit/ValueCallback;Landroid/webkit/WebChromeClient$FileChooserParams;)Z", "GetOnShowFileChooser_Landroid_webkit_WebView_Landroid_webkit_ValueCallback_Landroid_webkit_WebChromeClient_FileChooserParams_Handler")]
        public override bool OnShowFileChooser(Android.Webkit.WebView webView, Android.Webkit.IValueCallback filePathCallback, Android.Webkit.WebChromeClient.FileChooserParams fileChooserParams)
        {
            var activity = Xamarin.Forms.Forms.Context as MainActivity;
            var intent = fileChooserParams.GetAcceptTypes();
            if (intent[0].Equals("image/*"))
            {
                // A target file named IMG_ plus the current ticks plus .jpg is created under the
                // app's external files folder. Its URI is set before the permission check because
                // the camera intent embeds it.
                var externalDataDir = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.GetExternalFilesDir("");
                if (!externalDataDir.Exists())
                    externalDataDir.Mkdirs();
                var file2 = new Java.IO.File(externalDataDir + Java.IO.File.Separator + "IMG_" + DateTime.Now.Ticks + ".jpg");
                mCapturedImageURI = Android.Net.Uri.FromFile(file2);
                Android.Content.Intent takePictureIntent = null;
                // Blocks until the permission check finishes; a null intent means a permission is
                // missing, so the request is declined.
                takePictureIntent = Task.Run(async () => await CheckCameraAndGalleryPermissionAndGetIntent()).Result;
                if (takePictureIntent == null)
                {
                    return false;
                }
                // The chooser offers gallery selection of openable images and adds the camera
                // intent as an extra option.
                Intent contentSelectionIntent = new Intent(Intent.ActionGetContent);
                contentSelectionIntent.AddCategory(Intent.CategoryOpenable);
                contentSelectionIntent.SetType("image/*");
                Intent chooserIntent = Intent.CreateChooser(contentSelectionIntent, "Choose image");
                chooserIntent.PutExtra(Intent.ExtraInitialIntents, new Android.OS.IParcelable[] { takePictureIntent });
                // Stores the callback so that OnActivityResult can answer it.
                mUploadMessage = filePathCallback;
                activity.StartActivity(chooserIntent, FILECHOOSER_RESULTCODE, OnActivityResult);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Progress below 100 reports that loading has started and 100 reports that it has
        /// finished; both can happen repeatedly for one page.
        /// </summary>
        public override void OnProgressChanged(Android.Webkit.WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);
            if (newProgress < 100)
            {
                crossView?.StartLoading();
                return;
            }
            crossView?.FinishLoading();
        }
    }

    /// <summary>
    /// Handles navigation decisions and page lifecycle events. It holds the renderer weakly and the
    /// element directly.
    /// </summary>
    public class Client : Android.Webkit.WebViewClient
    {
        protected readonly System.WeakReference<HybridWebViewRenderer> WebHybrid;
        readonly HybridWebView crossView;

        public Client(HybridWebViewRenderer webHybrid, HybridWebView crossView)
        {
            this.crossView = crossView;
            WebHybrid = new System.WeakReference<HybridWebViewRenderer>(webHybrid);
        }

        /// <summary>
        /// Hands the URL to the element's OpenUrl and returns true so the WebView does not load it.
        /// If OpenUrl throws, the message is printed and false lets the WebView load the URL
        /// itself.
        /// </summary>
        private bool startExternalUrl(string url, global::Android.Webkit.WebView view)
        {
            try
            {
                crossView?.OpenUrl(url);
                return true;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            return false;
        }

        // For Android 23 and below
        [Obsolete]
        public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, string url)
        {
            // On API 24 and above, the default request overload falls back to this one, so
            // returning false there keeps the same URL from being handled twice.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 24)
            {
                return false;
            }
            else
            {
                return shouldOverrideLoadingUrl(view, url, null) || base.ShouldOverrideUrlLoading(view, url);
            }
        }

        public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, global::Android.Webkit.IWebResourceRequest request)
        {
            var url = request.Url.ToString();
            return shouldOverrideLoadingUrl(view, url, request) || base.ShouldOverrideUrlLoading(view, request);
        }


        protected bool shouldOverrideLoadingUrl(global::Android.Webkit.WebView view, string url, global::Android.Webkit.IWebResourceRequest request)
		{
			if (view.Handle == IntPtr.Zero)
			{
				return true;
			}

            if (url.StartsWith("internal:", StringComparison.OrdinalIgnoreCase))
            {
                if (url.Replace("internal:", string.Empty).StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    || url.Replace("internal:", string.Empty).StartsWith("www", StringComparison.OrdinalIgnoreCase))
                {
                    view.LoadUrl(url.Replace("internal:", string.Empty));
                    return true;
                }
            }

            if(request != null && !crossView.IsRegisteredUrl(url) &&
                request.IsRedirect && request.IsForMainFrame &&
                view.Handle != IntPtr.Zero)
            {
                view.LoadUrl(url);
                return true;
            }

            return startExternalUrl(url, view);
        }

        /// <summary>
        /// Forwards page events to the renderer only while it is still alive.
        /// </summary>
        public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (WebHybrid != null && WebHybrid.TryGetTarget(out var hybrid))
            {
                hybrid.OnPageFinished();
            }
        }

        public override void OnPageStarted(global::Android.Webkit.WebView view, string url, global::Android.Graphics.Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
            if (WebHybrid != null && WebHybrid.TryGetTarget(out var hybrid))
            {
                hybrid.OnPageStarted();
            }
        }
    }
}
