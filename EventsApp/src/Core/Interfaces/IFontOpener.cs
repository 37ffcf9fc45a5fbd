/*
 * App module that opens a font file as a Stream and maps a FontStyle to its file name.
 */
using System.IO;
using AppCore.Interfaces;

namespace EventsApp.Core.Interfaces
{
    public interface IFontOpener : IAppModule
    {
        Stream OpenFont(string fontFile);
        string GetFontFile(FontStyle fs);
    }
}
