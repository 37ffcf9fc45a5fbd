/*
 * Generates the app stylesheet and serves the font files it references from the embedded server.
 * The stylesheet is built from font-face rules, theme colour classes and an embedded defaults
 * sheet with colour placeholders filled in, then kept in the RAM cache under a fixed key. Each
 * font is loaded on its first request, copied into the same RAM cache under "font/" plus its name,
 * and its content type remembered, so later requests are served from memory. Both handlers swallow
 * listener exceptions and report the request handled.
 */
using EventsApp.Core.Interfaces;
using SkiaSharp;
using SkiaSharp.Extended.Iconify;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Log;
using Unosquare.Labs.EmbedIO.Modules;
using Unosquare.Swan;
using FontStyle = EventsApp.Core.Interfaces.FontStyle;

namespace EventsApp.Core.Modules.InternalServer
{
    public class CSSHelperModule : FileModuleBase
    {
        private readonly IFontOpener fm;
        private readonly IColorModule cm;
        public override string Name => "CSSHelperModule";
        private RamCache RamCache { get; } = new RamCache();

        static readonly string[] fonts = new string[] {
            "AlternativeBold",
            "AlternativeLight",
            "AlternativeRegular",
            "PrimaryBold",
            "PrimaryLight",
            "PrimaryRegular",
            "SecondaryBold",
            "SecondaryLight",
            "SecondaryRegular",
            "fa", "fas", "fal"
        };

        /// <summary>
        /// Serialises GetAppStyleCSS so concurrent first requests build and cache the stylesheet
        /// only once.
        /// </summary>
        private SemaphoreSlim styleSheetSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Content type per font key, guarded by a lock because several GetOrAdd factories may
        /// write it.
        /// </summary>
        private Dictionary<string, string> fontMimetypesCache = new Dictionary<string, string>();
        /// <summary>
        /// Font name to content type; GetOrAdd runs the loading factory on first sight of a name,
        /// and under concurrency it may run more than once, each run rewriting the same RAM cache
        /// entry.
        /// </summary>
        private ConcurrentDictionary<string, string> fontMimeTypeSemaphore = new ConcurrentDictionary<string, string>();

        public CSSHelperModule(IFontOpener fm, IColorModule cm)
        {
            this.AddHandler("/appstyle.css", HttpVerbs.Get, GetAppStyleCSS);
            this.AddHandler("/font", HttpVerbs.Get, GetFont);

            this.fm = fm;
            this.cm = cm;
        }

        private async Task<Boolean> GetAppStyleCSS(IHttpContext context, CancellationToken ct)
        {
            Stream buffer = null;

            try
            {
                await styleSheetSemaphore.WaitAsync();

                // Once built, the stylesheet is reused from memory for this module's lifetime;
                // nothing in this class rebuilds it.
                bool found = this.RamCache.TryGetValue("appstyle.css", out RamCache.RamCacheEntry cacheEntry);

                if (found)
                {
                    buffer = new MemoryStream(cacheEntry.Buffer);

                }

                if (buffer == null)
                {
                    buffer = await getAppStyleCssStream();

                    // RamCache.Add rewinds and copies the stream, so the freshly built stream is
                    // still readable from the start for the write below.
                    this.RamCache.Add(buffer, "appstyle.css", DateTime.Now);
                }

                var extension = ".css";

                if (!String.IsNullOrWhiteSpace(extension) && this.MimeTypes.Value.ContainsKey(extension))
                    context.Response.ContentType = this.MimeTypes.Value[extension];

                await this.WriteFileAsync(false, null, buffer.Length, context, buffer, ct);
            }
            catch (HttpListenerException)
            {
            }
            finally
            {   
                styleSheetSemaphore.Release();
                buffer?.Dispose();
            }

            return true;
        }

        private async Task<Boolean> GetFont(IHttpContext context, CancellationToken ct)
        {
            string fontKey = "";
            try
            {
                var fontName = context.Request.QueryString["name"];
                // The key is "font/" plus the raw query value, e.g. name=PrimaryBold gives
                // "font/PrimaryBold".
                fontKey = $"font/" + fontName;

                var contentType = fontMimeTypeSemaphore.GetOrAdd(fontName, (string fn) =>
                {
                    Stream buffer = null;
                    string resourcePath = "";
                    // fa, fal and fas map to the regular, light and solid Font Awesome streams;
                    // the resource path is used only for its extension, to pick a content type.
                    if (fn == "fa")
                    {
                        buffer = FontAwesomeRegular.GetFontStream();
                        resourcePath = "PeldeTia.SkiaSharp.Extended.Iconify.FontAwesome.fontawesome-pro-regular.ttf";
                    }
                    else if (fn == "fal")
                    {
                        buffer = FontAwesome.GetFontStream();
                        resourcePath = "PeldeTia.SkiaSharp.Extended.Iconify.FontAwesome.fontawesome-pro-light.ttf";
                    }
                    else if (fn == "fas")
                    {
                        buffer = FontAwesomeSolid.GetFontStream();
                        resourcePath = "PeldeTia.SkiaSharp.Extended.Iconify.FontAwesome.fontawesome-pro-solid.ttf";
                    }
                    else
                    {
                        // Any other name is parsed as a FontStyle; if parsing fails, TryParse
                        // leaves the enum's default value, so that style's font file is opened
                        // instead.
                        Enum.TryParse(fn, out FontStyle mfontType);
                        resourcePath = fm.GetFontFile(mfontType);
                        buffer = openFontStream(resourcePath, CancellationToken.None);
                    }

                    var extension = Path.GetExtension(resourcePath);

                    if (!String.IsNullOrWhiteSpace(extension) && this.MimeTypes.Value.ContainsKey(extension))
                    {
                        context.Response.ContentType = this.MimeTypes.Value[extension];
                        lock (fontMimetypesCache)
                            fontMimetypesCache[fontKey] = context.Response.ContentType;
                    }

                    // The loaded stream is disposed once its bytes are copied into the RAM cache;
                    // the factory's result is the content type recorded above.
                    using (buffer)
                    {
                        this.RamCache.Add(buffer, fontKey, DateTime.Now);
                        lock (fontMimetypesCache)
                            return fontMimetypesCache[fontKey];
                    }
                });

                ct.ThrowIfCancellationRequested();

                // Bytes always come from the RAM cache, even on the first request; a missing entry
                // throws FileNotFoundException, which the HttpListenerException handler does not
                // catch.
                bool found = this.RamCache.TryGetValue(fontKey, out RamCache.RamCacheEntry cacheEntry);

                if (found)
                {
                    using (var buffer = new MemoryStream(cacheEntry.Buffer))
                    {
                        context.Response.ContentType = contentType;

                        buffer.Position = 0;
                        await this.WriteFileAsync(false, null, buffer.Length, context, buffer, ct);
                    }
                }
                else
                {
                    throw new FileNotFoundException();
                }

            }
            catch (HttpListenerException)
            {
            }

            return true;
        }

        /// <summary>
        /// Copies the opened font into memory in 10240-byte chunks and rewinds it, so the source
        /// stream can be closed before caching.
        /// </summary>
        private Stream openFontStream(string fontName, CancellationToken ct)
        {
            var rstream = new MemoryStream();
            int read = 0;
            int i = 0;

            byte[] buffer = new byte[10240];

            using (Stream stream = fm.OpenFont(fontName))
            {
                while (!ct.IsCancellationRequested && (read = stream.Read(buffer, 0, 10240)) > 0)
                {
                    ct.ThrowIfCancellationRequested();

                    rstream.Write(buffer, 0, read);
                    i += read;
                }
            }

            rstream.Seek(0, SeekOrigin.Begin);

            return rstream;
        }

        private async Task<Stream> getAppStyleCssStream()
        {
            // A leading newline and indentation precede the font rules, followed by the colour
            // rules and defaults.
            var css = "\n            ";
            css += renderCSSFonts();
            css += renderCSSColorsAndDefaults();

            var ms = new MemoryStream();

            // leaveOpen true keeps the memory stream usable after the writer is disposed;
            // disposing the writer flushes the text into it.
            using (var sw = new StreamWriter(ms, Encoding.UTF8, css.Length + 1, true))
            {
                await sw.WriteAsync(css);
            }

            // Rewound so RamCache.Add and the caller read from the beginning.
            ms.Position = 0;

            return ms;
        }

        private string renderCSSFonts()
        {
            // Each name's first letter is lowercased for the family and classes: PrimaryBold
            // becomes family 'primaryBold' with classes .primaryBoldFont and .primaryBoldFont p,
            // and src font?name=PrimaryBold.
            return String.Join($"\r\n", fonts.Select(f => $@"
@font-face {{
    font-family: '{f.Substring(0, 1).ToLower() + f.Substring(1)}';
    src: url('font?name={f}') format('woff');         
    font-weight: normal;
    font-style: normal;
}}


.{f.Substring(0, 1).ToLower() + f.Substring(1)}Font, .{f.Substring(0, 1).ToLower() + f.Substring(1)}Font p {{
    font-family: {f.Substring(0, 1).ToLower() + f.Substring(1)};  
}}
"));
        }

        private string renderCSSColorsAndDefaults()
        {
            var colorDict = new Dictionary<string, string>();

            // Every ColorTheme value except zero emits three rules. A name containing "background"
            // in any case makes the base class set background-color, otherwise color, while the
            // AsFg and AsBg classes always set color and background-color. String.Join enumerates
            // the Select at once, so colorDict is filled before the placeholder loop.
            string renderedColors = String.Join($"\r\n", Enum.GetValues(typeof(ColorTheme)).Cast<ColorTheme>().Where(ct => (uint)ct > 0).Select(ct =>
            {
                var ctString = ct.ToString();
                bool isBg = ctString.Contains("background", StringComparison.InvariantCultureIgnoreCase);
                ctString = ctString.Substring(0, 1).ToLower() + ctString.Substring(1);
                // Keeps the last six characters of the colour string, e.g. "FF102030" becomes
                // "#102030", dropping any leading alpha pair.
                var hex = $"#{new string(cm.GetHexColorString(ct).TakeLast(6).ToArray())}";

                colorDict[ctString] = hex;

                return $@"
.{ctString}, .{ctString} * {{ {(isBg ? "background-color" : "color")}: {hex}; }}
.{ctString}AsFg, .{ctString}AsFg * {{ color: {hex}; }}
.{ctString}AsBg {{ background-color: {hex}; }}

";
            }));

            string gcss = readDefaultsCSS();
            foreach (var kvp in colorDict)
            {
                // Placeholders in the defaults sheet are "@" plus the theme name with its first
                // letter lowercased, replaced by that theme's hex colour in enum order.
                gcss = gcss.Replace("@" + kvp.Key, kvp.Value);
            }


            // Defaults come first, so the generated theme classes later in the sheet win ties of
            // equal specificity.
            return gcss + renderedColors;
        }

        private string readDefaultsCSS()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Reads the defaults sheet embedded in this assembly under the resource name
            // EventsApp.defaults.css.
            using (Stream stream = assembly.GetManifestResourceStream("EventsApp.defaults.css"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
