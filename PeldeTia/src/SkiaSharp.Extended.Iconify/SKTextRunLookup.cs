// Iconified text, as vendored into PeldeTia (CSSHelperModule loads the fonts from
// "PeldeTia.SkiaSharp.Extended.Iconify.FontAwesome.*.ttf"). The Font Awesome Pro fonts are not in
// the tree: a font dropped into src/SkiaSharp.Extended.Iconify/FontAwesome/ is embedded and used;
// without it an icon is drawn as its name in the paint's own typeface.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace SkiaSharp.Extended.Iconify
{
    /// <summary>A piece of text and the typeface to draw it with (null: the paint's own).</summary>
    public class SKTextRun
    {
        public SKTextRun(string text, SKTypeface typeface)
        {
            Text = text;
            Typeface = typeface;
        }

        public string Text { get; }
        public SKTypeface Typeface { get; }
    }

    /// <summary>An icon set: its prefix ("fal"), its typeface (null when the font is missing) and its glyphs by name.</summary>
    public class SKTextRunLookupEntry
    {
        public SKTextRunLookupEntry(string prefix, SKTypeface typeface, IDictionary<string, string> characters)
        {
            Prefix = prefix;
            Typeface = typeface;
            Characters = characters;
        }

        public string Prefix { get; }
        public SKTypeface Typeface { get; }
        public IDictionary<string, string> Characters { get; }
    }

    /// <summary>
    /// Splits text into runs: plain text, and icons written {{prefix-name}} or [[prefix-name]],
    /// optionally with " style=solid|regular|light|brands" choosing the set over the prefix.
    /// </summary>
    public class SKTextRunLookup
    {
        private static readonly Regex iconPattern = new Regex(@"\{\{(.+?)\}\}|\[\[(.+?)\]\]");
        private static readonly Dictionary<string, string> stylePrefixes = new Dictionary<string, string>
        {
            ["regular"] = "fa", ["light"] = "fal", ["solid"] = "fas", ["brands"] = "fab"
        };

        private readonly ConcurrentDictionary<string, SKTextRunLookupEntry> entries = new ConcurrentDictionary<string, SKTextRunLookupEntry>();

        public static SKTextRunLookup Instance { get; } = new SKTextRunLookup();

        public void AddTypeface(SKTextRunLookupEntry entry) => entries[entry.Prefix] = entry;

        public IEnumerable<SKTextRun> Create(string text)
        {
            var runs = new List<SKTextRun>();
            var start = 0;
            foreach (Match match in iconPattern.Matches(text ?? ""))
            {
                if (match.Index > start)
                    runs.Add(new SKTextRun(text.Substring(start, match.Index - start), null));
                runs.Add(Icon(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value));
                start = match.Index + match.Length;
            }
            if (start < (text ?? "").Length)
                runs.Add(new SKTextRun(text.Substring(start), null));
            return runs;
        }

        private SKTextRun Icon(string token)
        {
            var parts = token.Trim().Split(' ');
            var dash = parts[0].IndexOf('-');
            var prefix = dash > 0 ? parts[0].Substring(0, dash) : "fa";
            var name = parts[0].Substring(dash + 1);
            foreach (var attribute in parts)
            {
                if (attribute.StartsWith("style=") && stylePrefixes.TryGetValue(attribute.Substring(6), out var stylePrefix))
                    prefix = stylePrefix;
            }
            if (entries.TryGetValue(prefix, out var entry) && entry.Typeface != null && entry.Characters.TryGetValue(name, out var glyph))
                return new SKTextRun(glyph, entry.Typeface);
            return new SKTextRun(name, null);
        }
    }

    public static class SKTextRunLookupExtensions
    {
        public static void AddFontAwesome(this SKTextRunLookup lookup) => Add(lookup, "fal", FontAwesome.GetFontStream());
        public static void AddFontAwesomeRegular(this SKTextRunLookup lookup) => Add(lookup, "fa", FontAwesomeRegular.GetFontStream());
        public static void AddFontAwesomeSolid(this SKTextRunLookup lookup) => Add(lookup, "fas", FontAwesomeSolid.GetFontStream());
        public static void AddFontAwesomeBrands(this SKTextRunLookup lookup) => Add(lookup, "fab", FontAwesomeBrands.GetFontStream());

        private static void Add(SKTextRunLookup lookup, string prefix, Stream font)
        {
            using (font)
                lookup.AddTypeface(new SKTextRunLookupEntry(prefix, font == null ? null : SKTypeface.FromStream(font), FontAwesomeGlyphs.Characters));
        }
    }
}
