// Stand-in for SkiaSharp.Views.Forms.SKCanvasView (the package is not served): with no native
// view, InvalidateSurface paints at once into a real SKSurface and keeps the picture in Snapshot;
// SendTouch delivers a finger's touch as the platform would.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        private const int DefaultWidth = 100;
        private const int DefaultHeight = 40;
        private readonly object paintLock = new object();
        private long touchId;
        private bool inContact;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public bool EnableTouchEvents { get; set; }

        /// <summary>The last picture painted, or null before the first paint.</summary>
        public SKImage Snapshot { get; private set; }

        /// <summary>Pixels a side: Width/Height once laid out, else the requested or measured size.</summary>
        public SKSize CanvasSize
        {
            get
            {
                if (Width > 0 && Height > 0)
                    return new SKSize((float)Width, (float)Height);
                if (WidthRequest > 0 && HeightRequest > 0)
                    return new SKSize((float)WidthRequest, (float)HeightRequest);
                var size = OnMeasure(double.PositiveInfinity, double.PositiveInfinity).Request;
                if (size.Width >= 1 && size.Height >= 1 && !double.IsInfinity(size.Width) && !double.IsInfinity(size.Height))
                    return new SKSize((float)Math.Ceiling(size.Width), (float)Math.Ceiling(size.Height));
                return new SKSize(DefaultWidth, DefaultHeight);
            }
        }

        public void InvalidateSurface()
        {
            var size = CanvasSize;
            var info = new SKImageInfo((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
            lock (paintLock)
            {
                using (var surface = SKSurface.Create(info))
                {
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                    surface.Canvas.Flush();
                    // The old picture is left to the collector: a reader may still hold it.
                    Snapshot = surface.Snapshot();
                }
            }
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        protected virtual void OnTouch(SKTouchEventArgs e)
        {
            Touch?.Invoke(this, e);
        }

        /// <summary>
        /// Delivers a touch as a finger would: Pressed starts a new touch id, later actions keep it,
        /// and the finger is in contact from Pressed until Released or Cancelled.
        /// Returns whether the view handled it; nothing is delivered while EnableTouchEvents is off.
        /// </summary>
        public bool SendTouch(SKTouchAction action, SKPoint location)
        {
            if (!EnableTouchEvents)
                return false;
            if (action == SKTouchAction.Pressed)
            {
                touchId++;
                inContact = true;
            }
            else if (action == SKTouchAction.Released || action == SKTouchAction.Cancelled)
            {
                inContact = false;
            }
            var e = new SKTouchEventArgs(touchId, action, location, inContact);
            OnTouch(e);
            return e.Handled;
        }

        /// <summary>A tap in the middle of the canvas: Pressed then Released.</summary>
        public void Tap()
        {
            var size = CanvasSize;
            var middle = new SKPoint(size.Width / 2, size.Height / 2);
            SendTouch(SKTouchAction.Pressed, middle);
            SendTouch(SKTouchAction.Released, middle);
        }
    }
}
