/*
 * Font choices for the IPdfService drawing calls, in plain and bold variants of Font16 and Font18.
 */
namespace EventsApp.Core
{
    public enum PdfFontType
    {
        Font16,
        FontBold16,
        Font18,
        FontBold18


    }
}
