// Stand-in for Xam.Reactive.Concurrency's XamarinDispatcherScheduler (package
// Xam.Reactive.DispatchScheduler): runs scheduled work on the UI thread through
// Device.BeginInvokeOnMainThread, and delayed work through Device.StartTimer.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Xamarin.Forms;

namespace Xam.Reactive.Concurrency
{
    public class XamarinDispatcherScheduler : LocalScheduler
    {
        public static XamarinDispatcherScheduler Current { get; } = new XamarinDispatcherScheduler();

        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var work = new SingleAssignmentDisposable();
            var cancel = new BooleanDisposable();

            void Run()
            {
                if (!cancel.IsDisposed)
                    work.Disposable = action(this, state);
            }

            var due = Scheduler.Normalize(dueTime);
            if (due == TimeSpan.Zero)
            {
                Device.BeginInvokeOnMainThread(Run);
            }
            else
            {
                Device.StartTimer(due, () =>
                {
                    Device.BeginInvokeOnMainThread(Run);
                    return false;
                });
            }

            return new CompositeDisposable(cancel, work);
        }
    }
}

// Namespace of the same package that the app imports without using a type from it.
namespace Xam.Reactive.Bindings
{
    internal static class NamespaceMarker { }
}
