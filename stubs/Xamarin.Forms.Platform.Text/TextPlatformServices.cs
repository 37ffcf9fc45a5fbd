// Stand-in for a Xamarin.Forms platform's services (no Linux platform is served): the UI thread
// queue, real timers, named sizes and colours, hashes, HTTP streams and a file store.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    internal class TextPlatformServices : IPlatformServices
    {
        private static readonly HttpClient http = new HttpClient();
        // Timers stay referenced here while they run, so the collector can't stop them.
        private static readonly ConcurrentDictionary<Timer, bool> timers = new ConcurrentDictionary<Timer, bool>();

        public bool IsInvokeRequired => !Platform.IsUiThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Platform.RuntimePlatform;

        public void BeginInvokeOnMainThread(Action action) => Platform.BeginInvoke(action);

        public Ticker CreateTicker() => new TextTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Hex(SHA1.Create(), input);

        public string GetMD5Hash(string input) => Hex(MD5.Create(), input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        /// <summary>
        /// The platform has no colours of its own: ColorTypeConverter reads the colour names and hex
        /// values itself and asks here only for the rest.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Text views measure as lines of characters (0.6 em wide, 1.2 em high) wrapped to the
        /// width; views without text have no size of their own.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text ?? "";
            var fontSize = (view as Label)?.FontSize ?? (view as Button)?.FontSize ?? (view as Entry)?.FontSize ?? (view as Editor)?.FontSize ?? 14;
            if (text.Length == 0 && !(view is InputView))
                return new SizeRequest(new Size(0, 0));
            var width = Math.Max(1, text.Length) * fontSize * 0.6;
            var lines = double.IsInfinity(widthConstraint) || widthConstraint <= 0 ? 1 : Math.Ceiling(width / widthConstraint);
            return new SizeRequest(new Size(Math.Min(width, widthConstraint), lines * fontSize * 1.2));
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new TextIsolatedStorage();

        public void OpenUriAction(Uri uri) => Screen.Notice($"Opens {uri}");

        public void QuitApplication() => Platform.RequestQuit();

        /// <summary>Calls back on the UI thread after each interval while the callback returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Platform.BeginInvoke(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    timers.TryRemove(timer, out var _);
                    timer.Dispose();
                }
            }));
            timers[timer] = true;
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        private static string Hex(HashAlgorithm algorithm, string input)
        {
            using (algorithm)
            {
                var hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(input));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>Signals animations about every 16 ms on the UI thread while enabled.</summary>
        private class TextTicker : Ticker
        {
            private Timer timer;

            protected override void EnableTimer() =>
                timer = new Timer(_ => Platform.BeginInvoke(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }

    /// <summary>The app's own file store, in a folder under EVENTSAPP_DATA_DIR (default: the user's local data).</summary>
    internal class TextIsolatedStorage : IIsolatedStorageFile
    {
        private static readonly string root = Path.Combine(Environment.GetEnvironmentVariable("EVENTSAPP_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventsApp"), "IsolatedStorage");

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));

        private static string Full(string path) => Path.Combine(root, path);
    }

    /// <summary>The platform's resources: the Device.Styles text styles, sized by the named sizes.</summary>
    internal class TextSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            void Add(string key, NamedSize size) =>
                resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) } } };
            Add(Device.Styles.TitleStyleKey, NamedSize.Title);
            Add(Device.Styles.SubtitleStyleKey, NamedSize.Subtitle);
            Add(Device.Styles.BodyStyleKey, NamedSize.Body);
            Add(Device.Styles.CaptionStyleKey, NamedSize.Caption);
            Add(Device.Styles.ListItemTextStyleKey, NamedSize.Default);
            Add(Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small);
            return resources;
        }
    }
}
