/*
 * Base class for Skia-drawn controls that run as a small state machine over an integer State.
 * Whenever State changes, the constructor either schedules one Update pass or, for states the
 * subclass marks as animating, subscribes to the shared animation loop and calls Update on every
 * tick. Each pass runs on the main thread under updateLock, can move the control to a new state,
 * and then invalidates the surface so OnPaintSurface calls Paint with the current state and the
 * milliseconds since the last change. Touches are checked against the canvas bounds and pushed
 * into touchStream for subclasses to observe. The class also implements ReactiveUI's
 * IReactiveObject so that WhenAnyValue and BindTo work on its Xamarin.Forms properties.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using ReactiveUI;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Splat;
using Xamarin.Forms;
using PropertyChangingEventArgs = System.ComponentModel.PropertyChangingEventArgs;
using PropertyChangingEventHandler = System.ComponentModel.PropertyChangingEventHandler;

namespace PeldeTia
{
    public abstract class SAControl : SKCanvasView, IReactiveObject, INotifyPropertyChanged, INotifyPropertyChanging, IEnableLogger
    {
        private int lastState = 0;
        private int state = 0;
        private readonly Object updateLock = new Object();
        private DateTime lastStatusChange;
        /// <summary>
        /// Subject that republishes every touch from OnTouch, so subclasses can compose Rx
        /// pipelines on it.
        /// </summary>
        protected readonly System.Reactive.Subjects.ISubject<SKTouchEventArgs> touchStream = new System.Reactive.Subjects.Subject<SKTouchEventArgs>();

        /// <summary>
        /// Returns the next state from the current state, the state at the last Update-driven
        /// change, and the milliseconds since the last change; returning the same state means no
        /// transition.
        /// </summary>
        protected abstract int Update(int state, int oldState, double elapsedFromStatusChanged);

        /// <summary>
        /// pxPerPoint converts points to canvas pixels, so subclasses can scale point-based sizes
        /// such as shadows.
        /// </summary>
        protected abstract void Paint(SKSurface surface, SKCanvas canvas, SKRect area, SKImageInfo info, int state, float elapsedFromStatusChange, float pxPerPoint);

        protected float totalElapsedMs { get; private set; }

        public SAControl()
        {

            EnableTouchEvents = true;

            // Switch drops the previous state's tick stream, so only the current state drives
            // Update. A non-animating state emits a single 0 and gets exactly one Update pass.
            this.WhenAnyValue(x => x.State)
                .Select(x =>
                {
                    if (!IsAnimatingState(x))
                        return Observable.Return(0L);

                    return AnimationLoop.Main;
                })
                .Switch()
                .Subscribe(el =>
                {
                    totalElapsedMs = el;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lock (updateLock)
                        {
                            // Elapsed time is measured from lastStatusChange, which both this loop
                            // and the State setter reset.
                            var el2 = (DateTime.Now - lastStatusChange).TotalMilliseconds;
                            var toState = Update(state, lastState, el2);

                            // A transition resets the timestamp and raises State, which re-runs
                            // the pipeline above for the new state; lastState then records the
                            // state just entered.
                            if (toState != state)
                            {
                                el2 = 0;
                                lastStatusChange = DateTime.Now;
                                this.RaiseAndSetIfChanged(ref state, toState, nameof(State));
                                lastState = state;
                            }
                        }
                        // Redraws after every tick even when the state is unchanged, so time-based
                        // animation in Paint advances.
                        InvalidateSurface();
                    });
                });

        }


        /// <summary>
        /// Registers a bindable property on SAControl whose change callback invalidates the
        /// surface, so each change repaints the control. The second overload registers it on
        /// TControl.
        /// </summary>
        public static BindableProperty CreateRedrawBindable<T>(string propertyName, T defaultValue = default(T), BindableProperty.CreateDefaultValueDelegate defaultValueCreator = null) =>
            BindableProperty.Create(propertyName, typeof(T), typeof(SAControl), defaultValue, validateValue: null, defaultValueCreator: null, propertyChanged: RedrawCanvas);

        public static BindableProperty CreateRedrawBindable<T, TControl>(string propertyName, T defaultValue = default(T), BindableProperty.CreateDefaultValueDelegate defaultValueCreator = null) =>
            BindableProperty.Create(propertyName, typeof(T), typeof(TControl), defaultValue, validateValue: null, defaultValueCreator: null, propertyChanged: RedrawCanvas);

        /// <summary>
        /// Uses an as-cast, so it does nothing for objects that are not canvas views.
        /// </summary>
        protected static void RedrawCanvas(BindableObject bindable, object oldvalue, object newvalue)
        {
            (bindable as SKCanvasView)?.InvalidateSurface();
        }

        public int State
        {
            get => state;
            set
            {
                // Shares updateLock with the update loop, so external writes and loop transitions
                // do not interleave.
                lock (updateLock)
                {
                    this.RaiseAndSetIfChanged(ref state, value);
                    // The timestamp is reset even when the value is unchanged, which restarts the
                    // elapsed time passed to Update and Paint.
                    lastStatusChange = DateTime.Now;
                }
            }
        }

        public static bool Tracing { get; set; }

        protected virtual bool IsAnimatingState(int state) => false;

        protected override void OnTouch(SKTouchEventArgs e)
        {
            base.OnTouch(e);

            // activate processing
            e.Handled = true;
            var bounds = new SKRect(0, 0, CanvasSize.Width, CanvasSize.Height);
            // A touch outside the canvas rectangle is reissued as Cancelled and left unhandled, so
            // listeners see the gesture end rather than a release.
            if (!bounds.Contains(e.Location))
            {
                e.Handled = false;
                e = new SKTouchEventArgs(e.Id, SKTouchAction.Cancelled, e.Location, e.InContact);
            }
            if(Tracing)
                System.Diagnostics.Debug.WriteLine($"{TouchTracker.GetName(e.Id)} {e.ActionType}");


            // trigger for all the guys that are listening (potentially adjust state)
            touchStream.OnNext(e);

        }


        /// <summary>
        /// Progress is elapsed divided by duration, clamped to 0..1 unless allowOutbound is set,
        /// then eased. For example, 150 of 300 ms gives 0.5, and 450 ms clamps to 1.
        /// </summary>
        protected float interpolate(float elapsedMs, float durationMs, Easings.Functions easing, bool allowOutbound = false)
        {

            var progr = (elapsedMs) / (durationMs);
            if (!allowOutbound)
            {
                progr = progr < 0 ? 0 : progr > 1.0f ? 1.0f : progr;
            }
            return Easings.Interpolate(progr, easing);
        }

        protected float interpolate(float elapsedMs, float durationMs, bool allowOutbound = false)
            => interpolate(elapsedMs, durationMs, Easings.Functions.Linear, allowOutbound);

        #region INotifyPropertyChanging, INotifyPropertyChanged
        private event PropertyChangingEventHandler internalHandler;

        /// <summary>
        /// Routes explicit INotifyPropertyChanging subscriptions to internalHandler, which
        /// OnPropertyChanging raises after the base class's own notification.
        /// </summary>
        event PropertyChangingEventHandler INotifyPropertyChanging.PropertyChanging
        {
            add => internalHandler += value;
            remove => internalHandler -= value;
        }

        #endregion

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            // Elapsed time is recomputed at paint time, so it also advances between animation
            // ticks.
            var elB = (float)(DateTime.Now - lastStatusChange).TotalMilliseconds;
            // Points-to-pixels ratio: canvas pixel width divided by the view's width in points;
            // for example, 300 px over 100 points gives 3.
            Paint(e.Surface, e.Surface.Canvas, e.Info.Rect, e.Info, state, elB, e.Info.Rect.Width / (float)Width);
        }

        /// <summary>
        /// RaisePropertyChanging and RaisePropertyChanged connect ReactiveUI's change notifications
        /// to the Xamarin.Forms property-changed machinery.
        /// </summary>
        public void RaisePropertyChanging(PropertyChangingEventArgs args)
        {
            OnPropertyChanging(args.PropertyName);
        }
        protected override void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanging(propertyName);
            internalHandler?.Invoke(this, new PropertyChangingEventArgs(propertyName)); 

        }

        public void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            OnPropertyChanged(args.PropertyName);
        }
    }
}
