/*
 * Contract that checks an image file for blur, taking an int soglia that defaults to -10000000
 * when omitted.
 */
namespace EventsApp.Core
{
    public interface IImageUtils
    {
        bool DetectBlur(string imagePath, int soglia = -10000000);
    }
}
