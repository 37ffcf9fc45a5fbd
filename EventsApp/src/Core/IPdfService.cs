/*
 * Drawing contract for a PDF: start a document, add pages, place strings and images at x, y
 * positions, then share or save it.
 */
namespace EventsApp.Core
{
    public interface IPdfService
    {
        void SharePdf(string title, string filename);
        void SavePdf(string filename);
        void InitDocument();
        void AddPage();
        void DrawString(string s, double x, double y, PdfFontType pdfFontType);
        void DrawWrappedString(string s, double x, double y, PdfFontType pdfFontType);
        double GetWrappedTextHeight(string s, double x, double y, PdfFontType pdfFontType);
        void DrawImage(string imagePath, double x, double y, int width, int height);
        int PageHeight { get; set; }
    }
}
