// Stand-in for SL/AndroidFontOpener.cs (the fonts among the APK's assets): the fonts are files in
// the folder the setting EVENTSAPP_FONTS_DIR names (default: Assets beside the program). The app's
// own fonts are not in the tree, so unless one is put there a font is not found, and, as on
// Android, FileNotFoundException says so. Registered by the host as MainActivity registers the
// Android one: .Register<IFontOpener, FontOpener>().
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AppCore.Interfaces;
using EventsApp.Core.Interfaces;

namespace EventsApp.Devices
{
    public class FontOpener : IFontOpener, IAppModule
    {
        public IAppCoreContext Context { get; set; }

        static string Assets
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("EVENTSAPP_FONTS_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(AppContext.BaseDirectory, "Assets") : folder;
            }
        }

        public Stream OpenFont(string fontFile)
        {
            return File.OpenRead(Path.Combine(Assets, fontFile.TrimStart('/')));
        }

        /// <summary>The first file in the folder (not its subfolders) whose name holds the style's name, e.g. "Primary-Bold".</summary>
        public string GetFontFile(FontStyle fs)
        {
            var fontName = Regex.Replace(fs.ToString(), "(?<=[a-z])(?=[A-Z])", "-");
            var files = Directory.Exists(Assets) ? Directory.GetFiles(Assets).Select(Path.GetFileName) : Enumerable.Empty<string>();
            var fontFile = files.FirstOrDefault(f => f.IndexOf(fontName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (string.IsNullOrEmpty(fontFile))
            {
                throw new FileNotFoundException(fontName);
            }
            return fontFile;
        }
    }
}
