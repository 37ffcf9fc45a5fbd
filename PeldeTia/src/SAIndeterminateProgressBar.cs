/*
 * Draws an indeterminate progress bar with SkiaSharp: a translucent track in Color plus two solid
 * segments that sweep across it on looping, eased keyframes. Setting IsAnimating switches the base
 * control's State between 1 and 0, and IsAnimatingState tells the base that state 1 is the
 * animating one. Paint scales the keyframe fractions by the widened area width, caching the pixel
 * start and delta values until that width changes, then places each segment from the base's
 * totalElapsedMs. Color changes rebuild the two paints that Paint uses, and the constructor builds
 * them up front.
 */
namespace PeldeTia
{
    using System.Reactive.Linq;
    using CSharpExtensions;
    using static Easings;
    using Xamarin.Forms;
    using SkiaSharp;
    using SkiaSharp.Views.Forms;

    public class SAIndeterminateProgressBar : SAControl
    {
        /// <summary>
        /// Keyframe fractions are multiplied by 1.5 times the area width, so segments travel well
        /// past the right edge before their cycle restarts.
        /// </summary>
        private const float area_width_moltiplicator = 1.5f;

        // Keyframe INCREASE
        (float fromLeft, float fromWidth, float toLeft, float toWidth, float durationSec, float offsetSec) keyframeIncrease = (-0.05f, 0.05f, 1.3f, 1.5f, 2, 0);

        // Keyframe DECREASE
        (float fromLeft, float fromWidth, float toLeft, float toWidth, float durationSec, float offsetSec) keyframeDecrease = (-0.8f, 0.8f, 1.1f, 0.15f, 2, 0.5f);

        /// <summary>
        /// Pixel start and total change of each segment's left edge and width, filled in by Paint
        /// only when the scaled width changes.
        /// </summary>
        float ki_from_left, ki_delta_left, ki_from_width, ki_delta_width;
        float kd_from_left, kd_delta_left, kd_from_width, kd_delta_width;
        /// <summary>
        /// Starts at 0, so the first Paint with a non-zero area fills the cached values.
        /// </summary>
        float last_area_width;

        SKPaint linePaint;
        SKPaint sublinePaint;

        public static readonly BindableProperty ColorProperty = CreateRedrawBindable<Color, SAIndeterminateProgressBar>(
              propertyName: "Color"
            , defaultValue: new Color()
            );

        public static readonly BindableProperty IsAnimatingProperty = CreateRedrawBindable<bool, SAIndeterminateProgressBar>(
              propertyName: "IsAnimating"
            , defaultValue: false
            );

        public Xamarin.Forms.Color Color
        {
            get => (Xamarin.Forms.Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public bool IsAnimating

        {
            get => (bool)GetValue(IsAnimatingProperty);
            set => SetValue(IsAnimatingProperty, value);
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(IsAnimating))
                State = IsAnimating ? 1 : 0;

            if(propertyName == nameof(Color))
            {
                // The old paints are disposed before being replaced, so each Color change keeps
                // only one pair of native paint objects alive.
                linePaint?.Dispose();
                sublinePaint?.Dispose();
                linePaint = new SKPaint()
                {
                    Color = Color.ToSKColor().WithAlpha(0.4f)
                    , IsStroke = false
                    , IsAntialias = false
                    , IsDither = false
                };
                sublinePaint = new SKPaint()
                {
                    Color = Color.ToSKColor()
                    , IsStroke = false
                    , IsAntialias = false
                    , IsDither = false
                };
            }
        }

        public SAIndeterminateProgressBar()
        {
            InputTransparent = true;
            // The default Color is never set, so no change event fires for it; this call creates
            // the paints before the first Paint.
            OnPropertyChanged(nameof(Color));
        }

        protected override bool IsAnimatingState(int state)
        {
            return state == 1;
        }

        protected override void Paint(SKSurface surface, SKCanvas canvas, SKRect area, SKImageInfo info, int state, float elapsedFromStatusChange, float pixelPerPoint)
        {
            float area_width = area.Width * area_width_moltiplicator;

            if (last_area_width != area_width)
            {
                last_area_width = area_width;

                // For a 200-pixel area, area_width is 300: ki_from_left is -15, ki_delta_left is
                // 390 + 15 = 405, ki_from_width is 15 and ki_delta_width is 435.
                ki_from_left = keyframeIncrease.fromLeft * area_width;
                ki_delta_left = keyframeIncrease.toLeft * area_width - ki_from_left;

                ki_from_width = keyframeIncrease.fromWidth * area_width;
                ki_delta_width = keyframeIncrease.toWidth * area_width - ki_from_width;

                kd_from_left = keyframeDecrease.fromLeft * area_width;
                kd_delta_left = keyframeDecrease.toLeft * area_width - kd_from_left;

                // Here the width delta is negative: with area_width 300, kd_from_width is 240 and
                // kd_delta_width is 45 - 240 = -195, so this segment shrinks as it moves.
                kd_from_width = keyframeDecrease.fromWidth * area_width;
                kd_delta_width = keyframeDecrease.toWidth * area_width - kd_from_width;
            }

            // The white clear is followed by the translucent track drawn over the whole area.
            canvas.Clear(SKColors.White);
            canvas.DrawRect(area, linePaint);

            var t = totalElapsedMs / 1000f;

            // Each segment appears only after its offset, so the decrease segment starts at 0.5 s
            // and then stays half a second out of phase with the other.
            if (t > keyframeIncrease.offsetSec)
            {
                var from_left = ki_from_left;
                var delta_left = ki_delta_left;

                var from_width = ki_from_width;
                var delta_width = ki_delta_width;

                // % and * bind left to right, so the time wraps within the duration before
                // conversion: at t = 2.7 s this gives 0.7 % 2 = 0.7, then 700 of 2000 ms.
                var percent = interpolate((t - keyframeIncrease.offsetSec) % keyframeIncrease.durationSec * 1000, keyframeIncrease.durationSec * 1000, Easings.Functions.QuadraticEaseInOut);

                canvas.DrawRect(from_left + delta_left * percent, 0, from_width + delta_width * percent, area.Height, sublinePaint);
            }

            if (t > keyframeDecrease.offsetSec)
            {
                var from_left = kd_from_left;
                var delta_left = kd_delta_left;

                var from_width = kd_from_width;
                var delta_width = kd_delta_width;

                var percent = interpolate((t - keyframeDecrease.offsetSec) % keyframeDecrease.durationSec * 1000, keyframeDecrease.durationSec * 1000, Easings.Functions.QuadraticEaseInOut);

                canvas.DrawRect(from_left + delta_left * percent, 0, from_width + delta_width * percent, area.Height, sublinePaint);
            }
        }

        protected override int Update(int state, int oldState, double elapsedFromStatusChanged)
        {
            // State is never changed here; it only follows IsAnimating.
            return state;
        }
    }
}
