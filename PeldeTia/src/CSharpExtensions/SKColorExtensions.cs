using SkiaSharp;

namespace CSharpExtensions
{
    public static class SKColorExtensions
    {
        /// <summary>The colour with its alpha set from a fraction (0..1), e.g. 0.4 → 102.</summary>
        public static SKColor WithAlpha(this SKColor color, float alpha) => PeldeTia.Utils.WithAlpha(color, alpha);
    }
}
