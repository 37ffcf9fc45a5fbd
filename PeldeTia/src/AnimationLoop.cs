using System;
using System.Diagnostics;
using System.Reactive.Linq;

namespace PeldeTia
{
    /// <summary>
    /// A shared frame clock (about 60 frames a second) for animating controls. Each subscriber
    /// receives the milliseconds elapsed since it subscribed, on every frame while
    /// AnimationEnabled is true; one timer serves all subscribers and stops when the last leaves.
    /// </summary>
    public class AnimationLoop : IObservable<long>
    {
        public static AnimationLoop Main { get; } = new AnimationLoop(TimeSpan.FromMilliseconds(1000.0 / 60));

        private readonly IObservable<long> frames;

        public bool AnimationEnabled { get; set; } = true;

        public AnimationLoop(TimeSpan frameInterval)
        {
            var shared = Observable.Interval(frameInterval).Where(_ => AnimationEnabled).Publish().RefCount();
            frames = Observable.Defer(() =>
            {
                var clock = Stopwatch.StartNew();
                return shared.Select(_ => clock.ElapsedMilliseconds);
            });
        }

        public IDisposable Subscribe(IObserver<long> observer) => frames.Subscribe(observer);
    }
}
