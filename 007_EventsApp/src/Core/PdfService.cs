using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AppCore.Interfaces;
using AppCore.XamAnd.Implementations;
using Nostromo;

namespace EventsApp.Core
{
    /// <summary>
    /// IPdfService for this machine (the Android head's is Droid/PDF.cs): a small PDF 1.4 writer.
    /// A4 pages, y measured from the top as the callers do, the standard Helvetica fonts (WinAnsi,
    /// characters past Latin-1 become '?'), JPEG images embedded as they are (DCTDecode).
    /// Files are saved in the app's "files" storage folder.
    /// </summary>
    [Dependency]
    public class PdfService : IPdfService
    {
        const double Width = 595, Height = 842;

        // Helvetica and Helvetica-Bold advance widths (1/1000 em) of the characters 32..126.
        static readonly int[] Regular = { 278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584 };
        static readonly int[] Bold = { 278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611, 975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556, 333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611, 611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584 };

        List<StringBuilder> _pages;
        List<string> _images;

        public int PageHeight { get; set; }

        public void InitDocument()
        {
            _pages = new List<StringBuilder>();
            _images = new List<string>();
            AddPage();
            PageHeight = (int)Height;
        }

        public void AddPage() => _pages.Add(new StringBuilder());

        public void DrawString(string s, double x, double y, PdfFontType pdfFontType)
        {
            var size = sizeOf(pdfFontType);
            _pages.Last().Append($"BT /{fontOf(pdfFontType)} {num(size)} Tf {num(x)} {num(Height - y - size * 0.8)} Td ({escape(s)}) Tj ET\n");
        }

        public void DrawWrappedString(string s, double x, double y, PdfFontType pdfFontType)
        {
            var size = sizeOf(pdfFontType);
            foreach (var line in wrap(s, Width - (x + 25), pdfFontType))
            {
                DrawString(line, x, y, pdfFontType);
                y += size * 1.2;
            }
        }

        public double GetWrappedTextHeight(string s, double x, double y, PdfFontType pdfFontType)
        {
            return wrap(s, Width - (x + 40), pdfFontType).Count * sizeOf(pdfFontType) * 1.2;
        }

        public void DrawImage(string imagePath, double x, double y, int width, int height)
        {
            if (!TryReadJpegSize(imagePath, out _, out _, out _))
                throw new InvalidDataException("Immagine non JPEG: " + imagePath);
            _images.Add(imagePath);
            _pages.Last().Append($"q {width} 0 0 {height} {num(x)} {num(Height - y - height)} cm /Im{_images.Count} Do Q\n");
        }

        public void SavePdf(string filename)
        {
            var path = pathOf(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var fs = new FileStream(path, FileMode.Create))
                write(fs);
        }

        public void SharePdf(string title, string filename)
        {
            SavePdf(filename);
            Container.Default.Resolve<IShareService>().ShareImage(title, pathOf(filename));
        }

        static string pathOf(string filename) => new LocalStorageAppModule(null).GetAbsoluteFullPath(StorageType.File, filename);

        /// <summary>
        /// Width, height and colour components from the JPEG's start-of-frame marker; false when the
        /// file is not a JPEG.
        /// </summary>
        internal static bool TryReadJpegSize(string path, out int width, out int height, out int components)
        {
            width = height = components = 0;
            var b = File.ReadAllBytes(path);
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            for (int i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) return false;
                int marker = b[i + 1], len = (b[i + 2] << 8) | b[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (b[i + 5] << 8) | b[i + 6];
                    width = (b[i + 7] << 8) | b[i + 8];
                    components = b[i + 9];
                    return width > 0 && height > 0;
                }
                i += 2 + len;
            }
            return false;
        }

        void write(Stream output)
        {
            var offsets = new List<long>();
            void obj(string body, byte[] stream = null)
            {
                offsets.Add(output.Position);
                var head = $"{offsets.Count} 0 obj\n{body}\n" + (stream != null ? "stream\n" : "");
                output.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                if (stream != null)
                {
                    output.Write(stream, 0, stream.Length);
                    output.Write(Encoding.ASCII.GetBytes("\nendstream"), 0, 10);
                }
                output.Write(Encoding.ASCII.GetBytes("\nendobj\n"), 0, 8);
            }
            output.Write(Encoding.ASCII.GetBytes("%PDF-1.4\n"), 0, 9);
            // 1 catalog, 2 pages, 3-4 fonts, then the images, then a page and its content each.
            int firstPage = 5 + _images.Count;
            var kids = string.Join(" ", _pages.Select((p, i) => $"{firstPage + 2 * i} 0 R"));
            var xobjects = string.Join(" ", _images.Select((p, i) => $"/Im{i + 1} {5 + i} 0 R"));
            obj("<< /Type /Catalog /Pages 2 0 R >>");
            obj($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            foreach (var image in _images)
            {
                TryReadJpegSize(image, out var w, out var h, out var c);
                var data = File.ReadAllBytes(image);
                var space = c == 1 ? "/DeviceGray" : c == 4 ? "/DeviceCMYK" : "/DeviceRGB";
                obj($"<< /Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace {space} /BitsPerComponent 8 /Filter /DCTDecode /Length {data.Length} >>", data);
            }
            for (int i = 0; i < _pages.Count; i++)
            {
                var content = Encoding.ASCII.GetBytes(_pages[i].ToString());
                obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {num(Width)} {num(Height)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << {xobjects} >> >> /Contents {firstPage + 2 * i + 1} 0 R >>");
                obj($"<< /Length {content.Length} >>", content);
            }
            var xref = output.Position;
            var sb = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            output.Write(Encoding.ASCII.GetBytes(sb.ToString()), 0, sb.Length);
        }

        List<string> wrap(string s, double width, PdfFontType font)
        {
            var lines = new List<string>();
            foreach (var paragraph in (s ?? "").Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && measure(candidate, font) > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        static double measure(string s, PdfFontType font)
        {
            var widths = fontOf(font) == "F2" ? Bold : Regular;
            return s.Sum(c => c >= 32 && c <= 126 ? widths[c - 32] : 556) * sizeOf(font) / 1000.0;
        }

        static string fontOf(PdfFontType font) => font == PdfFontType.FontBold16 || font == PdfFontType.FontBold18 ? "F2" : "F1";

        static double sizeOf(PdfFontType font) => font == PdfFontType.Font18 || font == PdfFontType.FontBold18 ? 18 : 16;

        static string num(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

        static string escape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s ?? "")
            {
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\').Append(c);
                else if (c >= 32 && c <= 126) sb.Append(c);
                else if (c >= 160 && c <= 255) sb.Append('\\').Append(Convert.ToString(c, 8));
                else sb.Append('?');
            }
            return sb.ToString();
        }
    }
}
