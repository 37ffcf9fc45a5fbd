// Stand-in for Droid/PDF.cs (Xfinium.Pdf, not served): the document is drawn with SkiaSharp's PDF
// backend on A4 pages in Helvetica 16/18, regular and bold. SavePdf writes it into the app's data
// folder; SharePdf writes it there too and hands it to the "shared" folder, shown on the text
// screen. As on Android, save and share errors are swallowed, and InitDocument comes first.
using System;
using System.Collections.Generic;
using System.IO;
using EventsApp.Core;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class PDF : IPdfService
    {
        const float pageWidth = 595, pageHeight = 842;

        public int PageHeight { get; set; }

        SKDynamicMemoryWStream output;
        SKDocument document;
        SKCanvas currentPage;
        byte[] saved;

        public void SharePdf(string title, string fileName)
        {
            try
            {
                var path = Save(fileName);
                var shared = Path.Combine(ShareService.Folder, fileName);
                File.Copy(path, shared, true);
                Screen.Notice($"Shared {title}: {shared}");
            }
            catch (Exception)
            {
            }
        }

        public void SavePdf(string fileName)
        {
            try
            {
                Screen.Notice($"PDF saved: {Save(fileName)}");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Ends the document on its first save; later saves write the same bytes.</summary>
        string Save(string fileName)
        {
            if (saved == null)
            {
                document.EndPage();
                document.Close();
                saved = output.DetachAsData().ToArray();
            }
            var path = Path.Combine(FileSystem.AppDataDirectory, fileName);
            File.WriteAllBytes(path, saved);
            return path;
        }

        public void InitDocument()
        {
            output = new SKDynamicMemoryWStream();
            document = SKDocument.CreatePdf(output);
            saved = null;
            currentPage = document.BeginPage(pageWidth, pageHeight);
            PageHeight = (int)pageHeight;
        }

        public void AddPage()
        {
            document.EndPage();
            currentPage = document.BeginPage(pageWidth, pageHeight);
        }

        public void DrawString(string s, double x, double y, PdfFontType pdfFontType)
        {
            using (var paint = GetFont(pdfFontType))
            {
                currentPage.DrawText(s ?? "", (float)x, (float)y - paint.FontMetrics.Ascent, paint);
            }
        }

        /// <summary>Lines broken at spaces to fit up to 25 units from the page's right edge, from the top at y.</summary>
        public void DrawWrappedString(string s, double x, double y, PdfFontType pdfFontType)
        {
            using (var paint = GetFont(pdfFontType))
            {
                var top = (float)y;
                foreach (var line in Wrap(s, paint, pageWidth - (float)(x + 25)))
                {
                    currentPage.DrawText(line, (float)x, top - paint.FontMetrics.Ascent, paint);
                    top += paint.FontSpacing;
                }
            }
        }

        /// <summary>Measured with a 40-unit right margin, as on Android.</summary>
        public double GetWrappedTextHeight(string s, double x, double y, PdfFontType pdfFontType)
        {
            using (var paint = GetFont(pdfFontType))
            {
                return Wrap(s, paint, pageWidth - (float)(x + 40)).Count * paint.FontSpacing;
            }
        }

        public void DrawImage(string imagePath, double x, double y, int width, int height)
        {
            using (var image = SKImage.FromEncodedData(imagePath) ?? throw new FileNotFoundException(imagePath))
            {
                currentPage.DrawImage(image, SKRect.Create((float)x, (float)y, width, height));
            }
        }

        static List<string> Wrap(string s, SKPaint paint, float width)
        {
            var lines = new List<string>();
            foreach (var paragraph in (s ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && paint.MeasureText(next) > width)
                    {
                        lines.Add(line);
                        next = word;
                    }
                    line = next;
                }
                lines.Add(line);
            }
            return lines;
        }

        static SKPaint GetFont(PdfFontType pdfFontType)
        {
            var bold = pdfFontType == PdfFontType.FontBold16 || pdfFontType == PdfFontType.FontBold18;
            var size = pdfFontType == PdfFontType.Font18 || pdfFontType == PdfFontType.FontBold18 ? 18 : 16;
            return new SKPaint
            {
                Typeface = SKTypeface.FromFamilyName("Helvetica", bold ? SKFontStyle.Bold : SKFontStyle.Normal),
                TextSize = size,
                IsAntialias = true,
                Color = SKColors.Black
            };
        }
    }
}
