// Stand-in for a Xamarin.Forms platform (no Linux platform is served): Init sets the platform
// services with one UI thread, as a phone's platform would (README, "Stand-ins").
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    /// <summary>
    /// Call Init once before the app is made. Code then runs on the one UI thread through
    /// Device.BeginInvokeOnMainThread or, from the host and tests, through Invoke (which waits).
    /// </summary>
    public static class Platform
    {
        private static readonly object initLock = new object();
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly TaskCompletionSource<bool> quit = new TaskCompletionSource<bool>();
        private static Thread uiThread;

        /// <summary>Device.RuntimePlatform: the text platform stands in for the Android head.</summary>
        public static string RuntimePlatform { get; set; } = Device.Android;

        /// <summary>Completes when the app asks to quit (Application.Quit / QuitApplication).</summary>
        public static Task Quit => quit.Task;

        internal static bool IsUiThread => Thread.CurrentThread == uiThread;

        public static void Init()
        {
            lock (initLock)
            {
                if (uiThread != null)
                    return;
                uiThread = new Thread(RunLoop) { IsBackground = true, Name = "UI" };
                uiThread.Start();
                Device.PlatformServices = new TextPlatformServices();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, TextSystemResources>();
                DependencyService.Register<IDeserializer, TextDeserializer>();
            }
        }

        /// <summary>Runs the work on the UI thread and completes when it (and its awaits) end.</summary>
        public static Task Invoke(Func<Task> work)
        {
            if (IsUiThread)
                return work();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(async () =>
            {
                try
                {
                    await work();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        public static async Task<T> Invoke<T>(Func<T> work)
        {
            var result = default(T);
            await Invoke(() =>
            {
                result = work();
                return Task.CompletedTask;
            });
            return result;
        }

        internal static void BeginInvoke(Action action) => queue.Add(action);

        internal static void RequestQuit() => quit.TrySetResult(true);

        private static void RunLoop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // A phone would crash here; the screen shows it and the UI thread goes on.
                    Console.Error.WriteLine($"Unhandled exception on the UI thread: {e}");
                }
            }
        }

        private class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsUiThread)
                    d(state);
                else
                    Invoke(() => { d(state); return Task.CompletedTask; }).GetAwaiter().GetResult();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
