using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace AppCore
{
    public static class AppCoreObservableExtensions
    {
        /// <summary>
        /// Subscribes to the source once and hands its last value to later subscribers, until
        /// refetch says the cached value must be fetched again or retry signals.
        /// </summary>
        public static IObservable<T> CacheOrRetryLater<T>(this IObservable<T> source, Func<T, bool> refetch, ISubject<Unit> retry)
        {
            var gate = new object();
            var cached = false;
            var value = default(T);
            retry.Subscribe(_ => { lock (gate) cached = false; });
            return Observable.Defer(() =>
            {
                lock (gate)
                {
                    if (cached && !refetch(value))
                        return Observable.Return(value);
                }
                return source.Do(v => { lock (gate) { value = v; cached = true; } });
            });
        }

        /// <summary>
        /// Runs the source once, on the first subscription, and replays its last bufferSize values
        /// to every subscriber, also after the first ones have gone.
        /// </summary>
        public static IObservable<T> ReplayAsShouldHaveWorked<T>(this IObservable<T> source, int bufferSize)
        {
            return source.Replay(bufferSize).AutoConnect(1);
        }
    }
}
