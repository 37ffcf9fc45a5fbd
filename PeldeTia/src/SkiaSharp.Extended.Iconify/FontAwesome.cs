// The Font Awesome Pro icon sets as embedded fonts (see SKTextRunLookup.cs: the fonts are not in
// the tree, so GetFontStream returns null until one is put in FontAwesome/).
using System.Collections.Generic;
using System.IO;

namespace SkiaSharp.Extended.Iconify
{
    /// <summary>
    /// AddFontAwesome registers this set under the prefix "fal", so {{fal-name}} and style=light
    /// draw with this font.
    /// </summary>
    public static class FontAwesome
    {
        public static Stream GetFontStream() => FontAwesomeGlyphs.Open("fontawesome-pro-light.ttf");
    }

    /// <summary>
    /// This set has the prefix "fa". An icon token without a dash, such as {{times}}, also falls
    /// back to this set.
    /// </summary>
    public static class FontAwesomeRegular
    {
        public static Stream GetFontStream() => FontAwesomeGlyphs.Open("fontawesome-pro-regular.ttf");
    }

    /// <summary>
    /// This set has the prefix "fas" and is chosen by {{fas-name}} or style=solid.
    /// </summary>
    public static class FontAwesomeSolid
    {
        public static Stream GetFontStream() => FontAwesomeGlyphs.Open("fontawesome-pro-solid.ttf");
    }

    /// <summary>
    /// This set has the prefix "fab" and is chosen by {{fab-name}} or style=brands.
    /// </summary>
    public static class FontAwesomeBrands
    {
        public static Stream GetFontStream() => FontAwesomeGlyphs.Open("fontawesome-pro-brands.ttf");
    }

    /// <summary>
    /// All four sets share the one Characters table, so a name maps to the same code point
    /// whichever prefix picks the font. A name not in the table is drawn as the name itself.
    /// </summary>
    internal static class FontAwesomeGlyphs
    {
        /// <summary>
        /// A missing resource gives a null stream. The lookup's Add then stores a null typeface,
        /// and every icon of that prefix draws as its name.
        /// </summary>
        internal static Stream Open(string file) =>
            typeof(FontAwesomeGlyphs).Assembly.GetManifestResourceStream("PeldeTia.SkiaSharp.Extended.Iconify.FontAwesome." + file);

        /// <summary>Code points (Font Awesome 5) of the icons the app names.</summary>
        internal static readonly Dictionary<string, string> Characters = new Dictionary<string, string>
        {
            ["address-card"] = "\uf2bb", ["arrow-circle-down"] = "\uf0ab", ["arrow-circle-right"] = "\uf0a9",
            ["arrow-to-bottom"] = "\uf33d", ["browser"] = "\uf37e", ["camera"] = "\uf030", ["check-circle"] = "\uf058",
            ["circle"] = "\uf111", ["clipboard-check"] = "\uf46c", ["clipboard-list"] = "\uf46d", ["ellipsis-h"] = "\uf141",
            ["envelope"] = "\uf0e0", ["facebook"] = "\uf09a", ["id-card"] = "\uf2c2", ["images"] = "\uf302",
            ["info"] = "\uf129", ["info-circle"] = "\uf05a", ["linkedin"] = "\uf08c", ["male"] = "\uf183",
            ["map-marked-alt"] = "\uf5a0", ["map-marker-alt"] = "\uf3c5", ["pencil"] = "\uf040", ["phone"] = "\uf095",
            ["plus"] = "\uf067", ["save"] = "\uf0c7", ["search-plus"] = "\uf00e", ["share"] = "\uf064",
            ["times"] = "\uf00d", ["trash-alt"] = "\uf2ed", ["twitter"] = "\uf099", ["user"] = "\uf007"
        };
    }
}
