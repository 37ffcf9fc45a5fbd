/*
 * Stores the screen density and DPI-scaling flag as process-wide static state and registers the
 * Font Awesome icon sets with the shared text-run lookup. Controls divide measured pixel sizes by
 * Density, so Initialize runs before any layout.
 */
using SkiaSharp;
using SkiaSharp.Extended.Iconify;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace PeldeTia
{
    public static class PeldeTia
    {
        public static float Density { get; private set; }
        public static bool AutoScaleToDPI { get; private set; }

        public static void Initialize(double density, bool autoscaleToDpi)
        {
            Density = (float)density;
            AutoScaleToDPI = autoscaleToDpi;

            SKTextRunLookup.Instance.AddFontAwesome();
            SKTextRunLookup.Instance.AddFontAwesomeRegular();
            SKTextRunLookup.Instance.AddFontAwesomeSolid();
            SKTextRunLookup.Instance.AddFontAwesomeBrands();
        }

        public static void SetAppForegroundStatus(bool foreground)
        {
            // While the app is in the background the shared animation loop is switched off, so
            // animating controls stop receiving ticks.
            AnimationLoop.Main.AnimationEnabled = foreground;
        }
    }
}
