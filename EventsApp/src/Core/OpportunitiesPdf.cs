/*
 * Turns a JSON array of cells into one downward column of text and images on the IPdfService
 * document. GeneratePdf resets the document and the cursor, then drawCell walks the cells,
 * recursing into sections with a deeper indent. drawText and drawImage each measure their item,
 * call newPageIfFull, draw, then move _y down, so _y is state shared by every helper. SharePdf and
 * SavePdf hand off whatever the service holds, so they belong after GeneratePdf has completed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppCore.DeferredAppContentModule;
using Newtonsoft.Json.Linq;
using Nostromo;

namespace EventsApp.Core
{
    /// <summary>
    /// Lays out an opportunity (the JSON of OpportunitiesManager: header "text" cells, then
    /// "section" cells whose "cells" are answered "text", "check" and "image" cells) on the
    /// IPdfService pages, top to bottom, starting a new page when one is full. Image values are
    /// content keys, fetched when not yet local.
    /// </summary>
    public class OpportunitiesPdf : IOpportunitiesPdf
    {
        /// <summary>
        /// Used as the top of each new page, as the bottom reserve tested by newPageIfFull, and as
        /// the left edge of top-level cells.
        /// </summary>
        const double Margin = 30;
        /// <summary>
        /// Maximum drawn width of an image; narrower images keep their own width.
        /// </summary>
        const int ImageWidth = 240;

        private readonly DeferredAppContentModule _content;
        private readonly IPdfService _pdf;
        /// <summary>
        /// Vertical position where the next item's top goes. It is reset on each new document and
        /// each new page.
        /// </summary>
        private double _y;

        public OpportunitiesPdf(DeferredAppContentModule content)
        {
            _content = content;
            _pdf = Container.Default.Resolve<IPdfService>();
        }

        public async Task GeneratePdf(string jsonProject)
        {
            _pdf.InitDocument();
            // Without this reset, a second GeneratePdf would continue from where the last one
            // ended.
            _y = Margin;
            // JArray.Parse throws unless the text is a JSON array; entries that are not objects
            // are skipped.
            foreach (var cell in JArray.Parse(jsonProject).OfType<JObject>())
            {
                await drawCell(cell, Margin);
            }
        }

        public void SharePdf(string title, string filename) => _pdf.SharePdf(title, filename);

        public void SavePdf(string filename) => _pdf.SavePdf(filename);

        async Task drawCell(JObject cell, double x)
        {
            var title = cell.Value<string>("title");
            // Only string values are kept. Numbers, booleans and objects become null, and drawText
            // then draws nothing for them.
            var value = cell["value"]?.Type == JTokenType.String ? cell.Value<string>("value") : null;
            switch (cell.Value<string>("cellType"))
            {
                case "section":
                    _y += 10;
                    drawText(title, x, PdfFontType.FontBold18);
                    // A section with no "cells" array, or a non-array one, still draws its title.
                    foreach (var child in (cell["cells"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        // Each level indents by 15, so a section nested in a section draws its
                        // items at 30 + 15 + 15 = 60.
                        await drawCell(child, x + 15);
                    }
                    break;
                // Check cells print only their title, prefixed by a dash; their value is not
                // drawn.
                case "check":
                    drawText("- " + title, x, PdfFontType.Font16);
                    break;
                case "image":
                    await drawImage(value, x);
                    break;
                // A missing or unknown cellType falls here.
                default:
                    drawText(title, x, PdfFontType.FontBold16);
                    drawText(value, x, PdfFontType.Font16);
                    break;
            }
        }

        void drawText(string text, double x, PdfFontType font)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The text is measured before drawing so the page-break decision uses its real wrapped
            // height.
            var height = _pdf.GetWrappedTextHeight(text, x, _y, font);
            newPageIfFull(height);
            _pdf.DrawWrappedString(text, x, _y, font);
            _y += height + 4;
        }

        async Task drawImage(string key, double x)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (!_content.IsFetched(key))
            {
                // Each key is fetched at most once; one already on the device is used as is.
                await _content.Fetch(new[] { key });
            }
            var path = _content.GetLocalPath(key);
            // A photo that could not be fetched, or is not an image, is left out.
            var size = File.Exists(path) ? SkiaSharp.SKBitmap.DecodeBounds(path) : default;
            if (size.Width <= 0)
            {
                return;
            }
            var width = size.Width;
            var height = size.Height;
            var w = Math.Min(ImageWidth, width);
            // The height keeps the aspect ratio: 800x600 becomes 240x180, while 100x50 stays
            // 100x50.
            var h = (int)Math.Round((double)w * height / width);
            newPageIfFull(h);
            _pdf.DrawImage(path, x, _y, w, h);
            _y += h + 8;
        }

        void newPageIfFull(double height)
        {
            // The _y > Margin test stops an item taller than a whole page from adding page after
            // page. Such an item is drawn at the top and runs past the bottom. Example: with
            // PageHeight 842, an item 100 high at _y 760 gives 860 > 812, so a new page starts.
            if (_y + height > _pdf.PageHeight - Margin && _y > Margin)
            {
                _pdf.AddPage();
                _y = Margin;
            }
        }
    }
}
