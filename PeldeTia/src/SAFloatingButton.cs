/*
 * A pill-shaped floating button built on the label: it draws an optional blurred drop shadow, a
 * rounded fill in Color or DisabledColor, the centered text and a touch highlight. Marking the
 * three touch states as animating makes the base loop call Update on every tick, and Update holds
 * each of the enter and exit states for 500 ms. Paint fades the highlight in or out over the first
 * 300 ms of those states using the elapsed time from the base class. OnMeasure reserves ShadowSize
 * points below the pill, which Paint cuts from the drawable area.
 */
using System;
using SkiaSharp;
using SkiaSharp.Extended.Iconify;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace PeldeTia
{
    public class SAFloatingButton : SAButtonLabel
    {

        public static readonly BindableProperty ColorProperty =
            CreateRedrawBindable<Color>(nameof(Color));
        public static readonly BindableProperty DisabledColorProperty =
            CreateRedrawBindable<Color>(nameof(DisabledColor), Color.DimGray);
        public static readonly BindableProperty ShadowSizeProperty =
            CreateRedrawBindable<float>(nameof(ShadowSize));


        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public Color DisabledColor { get => (Color)GetValue(DisabledColorProperty); set => SetValue(DisabledColorProperty, value); }
        public float ShadowSize { get => (float)GetValue(ShadowSizeProperty); set => SetValue(ShadowSizeProperty, value); }


        public SAFloatingButton()
        {
        }
        /// <summary>
        /// Animating these states keeps ticks coming, so the 300 ms highlight fades are redrawn and
        /// Update can apply its 500 ms timeouts.
        /// </summary>
        protected override bool IsAnimatingState(int state)
        {
            switch (state)
            {
                case STATE_ENTER_TOUCH:
                case STATE_EXIT_TOUCH:
                case STATE_TOUCHED:
                    return true;
            }
            return false;
        }

        protected override void Paint(SKSurface surface, SKCanvas canvas, SKRect area, SKImageInfo info, int state, float elapsedFromStatusChange, float pixelPerPoint)
        {
            canvas.Clear();

            // Shadow size converted from points to pixels; for example, ShadowSize 4 at 3 px per
            // point gives r = 12.
            var r = pixelPerPoint * ShadowSize;


            SKRect bounds = area;
            // The pill ends r pixels above the bottom edge, which leaves room for the shadow below
            // it.
            bounds.Bottom -= r;

            // shadow
            if (ShadowSize > 0)
            {
                // The shadow is shifted down by r/2 and blurred only vertically by r/2, so it
                // shows under the pill's lower edge at 20% black.
                SKRect shadowBounds = bounds;
                shadowBounds.Top += r * 0.5f;
                shadowBounds.Bottom += r * 0.5f;
                using (var filter = SKImageFilter.CreateBlur(0, r * 0.5f))
                using (var paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = Utils.WithAlpha(SKColors.Black, 0.2f),
                    BlendMode = SKBlendMode.SrcOver,
                    IsAntialias = true,
                    ImageFilter = filter
                })
                {
                    canvas.DrawRoundRect(new SKRoundRect(shadowBounds, shadowBounds.Height * 0.5f, shadowBounds.Height * 0.5f), paint);
                }
            }

            using (var paint = new SKPaint
            {
                Color = (IsEnabled ? Color : DisabledColor).ToSKColor(),
                IsStroke = false,
                IsAntialias = true
            })
            {
                canvas.DrawRoundRect(new SKRoundRect(bounds, bounds.Height * 0.5f, bounds.Height * 0.5f), paint);

            }

            if (!string.IsNullOrEmpty(Text))
            {


                // Without a positive FontSize the text height defaults to a third of the pill
                // height, divided by Density.
                var textH = bounds.Height / 3 / PeldeTia.Density;
                if (FontSize > 0)
                    textH = FontSize;
                DrawText(bounds.MidX, bounds.MidY, Text, canvas, textH);

            }

            if (state != STATE_IDLE)
            {

                // Highlight strength e is 1 in TOUCHED, ramps from 0 to 1 over 300 ms in
                // ENTER_TOUCH, and from 1 back to 0 in EXIT_TOUCH.
                var e = 1.0;
                if (state == STATE_ENTER_TOUCH)
                    e = interpolate(elapsedFromStatusChange, 300);
                if (state == STATE_EXIT_TOUCH)
                    e = 1 - interpolate(elapsedFromStatusChange, 300);



                using (var paint = new SKPaint
                {
                    Color = SKColors.White.WithAlpha((byte)(e * 0.3 * 255)),
                    IsStroke = false,
                    IsAntialias = true
                })
                {
                    var touchPoint = TouchPoint;

                    // The highlight centre is clamped to the middle half of the pill; for a pill
                    // from x 0 to 200, a touch at x 10 moves to 50.
                    touchPoint.X = Math.Max(bounds.Left + bounds.Width * 0.25f, touchPoint.X);
                    touchPoint.X = Math.Min(bounds.Left + bounds.Width * 0.75f, touchPoint.X);

                    touchPoint.Y = Math.Max(bounds.Top + bounds.Height * 0.25f, touchPoint.Y);
                    touchPoint.Y = Math.Min(bounds.Top + bounds.Height * 0.75f, touchPoint.Y);

                    // The whole pill is tinted first, then clipped to its rounded shape so the
                    // circle below cannot spill past the edges.
                    canvas.DrawRoundRect(new SKRoundRect(bounds, bounds.Height * 0.5f, bounds.Height * 0.5f), paint);
                    using (var path = new SKPath())
                    {
                        path.AddRoundRect(bounds, bounds.Height * 0.5f, bounds.Height * 0.5f);
                        canvas.ClipPath(path, SKClipOperation.Intersect, false);
                    }

                    // The circle radius grows with e, from 0.2 to 0.9 of the pill height.
                    canvas.DrawCircle(touchPoint, bounds.Height * (float)(0.2f + e * 0.7f), paint);
                }
            }
        }
        /// <summary>
        /// Both touch states hold for 500 ms before moving on, longer than the 300 ms fade, so the
        /// fade completes before the state changes.
        /// </summary>
        protected override int Update(int state, int oldState, double elapsedFromStatusChanged)
        {
            if (state == STATE_ENTER_TOUCH && elapsedFromStatusChanged > 500) return STATE_TOUCHED;
            if (state == STATE_EXIT_TOUCH && elapsedFromStatusChanged > 500) return STATE_IDLE;
            return state;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var fh = FontSize;
            // A FontSize of zero or less is measured as 24.
            if (fh <= 0)
            {
                fh = 24;
            }

            using (var paint = getTextPaint(fh))
            {
                var size = Utils.GetTextSize(Text ?? "", paint);
                var den = PeldeTia.Density;
                var s1 = new Size(size.Width / den, size.Height / den);
                // Each side is at least 2.3333333 times the font height; with a font height of 24
                // that is 56 points, which keeps short labels pill-shaped.
                if (s1.Width < fh * 2.3333333f)
                {
                    s1.Width = fh * 2.3333333f;
                }
                if (s1.Height < fh * 2.3333333f)
                {
                    s1.Height = fh * 2.3333333f;
                }

                // Adds ShadowSize points below the pill, matching the strip that Paint removes
                // from the bottom.
                s1.Height += ShadowSize;

                return new SizeRequest(s1);
            }
        }
    }
}
