using System;
using System.IO;
using SkiaSharp;
using SkiaSharp.Extended.Iconify;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace PeldeTia
{
    /// <summary>
    /// Text drawing for the controls. Sizes given in points become pixels through
    /// PeldeTia.Density; iconified text ({{fal-times}}, [[fas-circle]]) draws through
    /// SKTextRunLookup.Instance.
    /// </summary>
    public static class Utils
    {
        public static SKColor WithAlpha(SKColor color, float alpha) => color.WithAlpha((byte)Math.Round(alpha * 255));

        public static SKPaint GetTextPaint(float size, string fontFamily, Color color, FontAttributes attributes)
        {
            var style = new SKFontStyle(
                attributes.HasFlag(FontAttributes.Bold) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                attributes.HasFlag(FontAttributes.Italic) ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            return new SKPaint
            {
                TextSize = size * (PeldeTia.Density > 0 ? PeldeTia.Density : 1),
                Color = color.ToSKColor(),
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName(string.IsNullOrEmpty(fontFamily) ? null : fontFamily, style)
            };
        }

        /// <summary>Width of all runs and the line height (descent − ascent), in pixels.</summary>
        public static SKSize GetTextSize(string text, SKPaint paint)
        {
            float width = 0;
            foreach (var run in SKTextRunLookup.Instance.Create(text))
                width += Measure(run, paint);
            var metrics = paint.FontMetrics;
            return new SKSize(width, metrics.Descent - metrics.Ascent);
        }

        /// <summary>
        /// Draws iconified text at (x, y): centred on x and/or y when asked; otherwise x is the
        /// left edge (the right edge with alignRight) and y the top of the line.
        /// </summary>
        public static void DrawIconifiedTextWithAlign(SKCanvas canvas, string text, float x, float y, SKPaint paint, bool centerX, bool centerY, bool alignRight)
        {
            var runs = SKTextRunLookup.Instance.Create(text);
            var size = GetTextSize(text, paint);
            var metrics = paint.FontMetrics;
            var left = centerX ? x - size.Width / 2 : alignRight ? x - size.Width : x;
            var baseline = centerY ? y - (metrics.Ascent + metrics.Descent) / 2 : y - metrics.Ascent;
            var typeface = paint.Typeface;
            foreach (var run in runs)
            {
                paint.Typeface = run.Typeface ?? typeface;
                canvas.DrawText(run.Text, left, baseline, paint);
                left += paint.MeasureText(run.Text);
            }
            paint.Typeface = typeface;
        }

        /// <summary>A PNG of the iconified text (for toolbar icons), size in points.</summary>
        public static ImageSource GetImageSource(string text, float size, Color color, string fontFamily = "", FontAttributes attributes = FontAttributes.None)
        {
            byte[] png;
            using (var paint = GetTextPaint(size, fontFamily, color, attributes))
            {
                var textSize = GetTextSize(text, paint);
                var info = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(textSize.Width)), Math.Max(1, (int)Math.Ceiling(textSize.Height)));
                using (var surface = SKSurface.Create(info))
                {
                    DrawIconifiedTextWithAlign(surface.Canvas, text, info.Width / 2f, info.Height / 2f, paint, true, true, false);
                    using (var image = surface.Snapshot())
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        png = data.ToArray();
                }
            }
            var source = ImageSource.FromStream(() => new MemoryStream(png));
            // The drawn text is the image's name, as a screen reader would read it.
            AutomationProperties.SetName(source, text);
            return source;
        }

        private static float Measure(SKTextRun run, SKPaint paint)
        {
            var typeface = paint.Typeface;
            paint.Typeface = run.Typeface ?? typeface;
            var width = paint.MeasureText(run.Text);
            paint.Typeface = typeface;
            return width;
        }
    }
}
