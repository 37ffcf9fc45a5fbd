/*
 * Builds a PDF in memory with the Xfinium library, then writes it to the app's external files
 * folder and can offer it through the system share chooser. InitDocument must run before anything
 * else, because it creates the document, the first page, and the fonts, brush and layout options
 * that the drawing methods reuse. AddPage moves all later drawing to a new page. Callers place
 * text and images by coordinates, and PageHeight and GetWrappedTextHeight give the page size and
 * the height of a text block. SavePdf and SharePdf write out whatever has been drawn so far.
 */
using System;

using System.IO;
using Android.Runtime;


using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.Text;
using Nostromo;
using EventsApp.Core;
using AppCore;

namespace EventsApp.Droid
{
    [DependencyAttribute]
    public class PDF : IPdfService
    {
        public AppCore.DeferredAppContentModule.DeferredAppContentModule Content { get; set; }

        public int PageHeight { get; set; }

        /// <summary>
        /// The document and currentPage fields are null until InitDocument runs, so drawing or
        /// saving before then throws.
        /// </summary>
        PdfFixedDocument document;
        PdfPage currentPage;
        PdfStandardFont font16;
        PdfStandardFont font18;
        PdfStandardFont font16Bold;
        PdfStandardFont font18Bold;
        PdfBrush brush;
        /// <summary>
        /// These layout and appearance options are shared, and DrawWrappedString and
        /// GetWrappedTextHeight overwrite their position, width and font on every call.
        /// </summary>
        PdfStringLayoutOptions slo;
        PdfStringAppearanceOptions sao;

        public PDF()
        {

        }
        public void SharePdf(string title, string fileName)
        {
            // Every failure is caught here, including a failed save or a chooser that cannot
            // start, so the caller gets no error and no chooser appears.
            try
            {
                var dir = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.GetExternalFilesDir("").AbsolutePath;

                // FileMode.Create replaces any existing file with the same name.
                string fileNamePath = System.IO.Path.Combine(dir, fileName);
                using (FileStream fs = new FileStream(fileNamePath, FileMode.Create))
                {
                    document.Save(fs);
                }
                Android.Net.Uri uri = Android.Net.Uri.FromFile(new Java.IO.File(fileNamePath));
                var shareIntent = new Android.Content.Intent(Android.Content.Intent.ActionSend);
                shareIntent.SetType("application/pdf");
                shareIntent.PutExtra(Android.Content.Intent.ExtraStream, uri);

                shareIntent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(Android.Content.Intent.CreateChooser(shareIntent, title));
            }
            catch (Exception ex)
            {

            }
        }

        public void SavePdf(string fileName)
        {
            try
            {
                var dir = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.GetExternalFilesDir("").AbsolutePath;

                string fileNamePath = System.IO.Path.Combine(dir, fileName);
                using (FileStream fs = new FileStream(fileNamePath, FileMode.Create))
                {
                    document.Save(fs);
                }
            }
            catch (Exception ex)
            {

            }
        }

        public void InitDocument()
        {
            document = new PdfFixedDocument();
            AddPage();
            // Read from the first page only and truncated to whole points.
            PageHeight = (int)currentPage.Height;
            font16 = new PdfStandardFont(PdfStandardFontFace.Helvetica, 16);
            font18 = new PdfStandardFont(PdfStandardFontFace.Helvetica, 18);
            font16Bold = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, 16);
            font18Bold = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, 18);

            brush = new PdfBrush(PdfRgbColor.Black);
            slo = new PdfStringLayoutOptions();
            slo.VerticalAlign = PdfStringVerticalAlign.Top;
            sao = new PdfStringAppearanceOptions();
            sao.Brush = brush;
        }


        public void AddPage()
        {
            currentPage = document.Pages.Add();
        }



        public void DrawString(string s, double x, double y, PdfFontType pdfFontType)
        {
            currentPage.Graphics.DrawString(s, GetFont(pdfFontType), brush, x, y);
        }

        public void DrawWrappedString(string s, double x, double y, PdfFontType pdfFontType)
        {
            slo.X = x;
            slo.Y = y;
            // The text wraps within the page width minus x and a 25-point right margin; on a
            // 600-wide page with x at 50, the width is 525.
            slo.Width = currentPage.Width - (x + 25);
            sao.Font = GetFont(pdfFontType);
            currentPage.Graphics.DrawString(s, sao, slo);
        }

        public double GetWrappedTextHeight(string s, double x, double y, PdfFontType pdfFontType)
        {
            slo.X = x;
            slo.Y = y;
            // Measuring uses a 40-point margin, narrower than the 25 used for drawing, so the
            // measured block can wrap into more lines than the drawn one.
            slo.Width = currentPage.Width - (x + 40);
            sao.Font = GetFont(pdfFontType);
            return (double)PdfTextEngine.GetStringHeight(s, sao.Font, slo.Width);
        }

        public void DrawImage(string imagePath, double x, double y, int width, int height)
        {
            PdfJpegImage image = new PdfJpegImage(imagePath);
            currentPage.Graphics.DrawImage(image, x, y, width, height);
        }

        private PdfFont GetFont(PdfFontType pdfFontType)
        {
            switch (pdfFontType)
            {
                case PdfFontType.Font16:
                    return font16;
                case PdfFontType.Font18:
                    return font18;
                case PdfFontType.FontBold16:
                    return font16Bold;
                case PdfFontType.FontBold18:
                    return font18Bold;
                // Any unlisted font type falls back to regular 16.
                default:
                    return font16;
            }
        }
    }
}
