/*
 * Finds and opens font files bundled as Android assets. GetFontFile maps a FontStyle to a name
 * fragment and returns the first root asset whose name contains that fragment, ignoring case.
 * OpenFont opens a path as an asset stream and strips leading slashes first, because asset paths
 * are relative.
 */
using System;
using System.IO;
using System.Linq;
using AppCore.Interfaces;
using EventsApp.Core;
using EventsApp.Core.Interfaces;

namespace EventsApp.SL
{
    public class AndroidFontOpener : IFontOpener, IAppModule
    {
        public IAppCoreContext Context { get; set; }

        public Stream OpenFont(string fontFile)
        {
            return this.Assets.Open(fontFile.TrimStart(new char[] { '/' }));
        }

        public string GetFontFile(FontStyle fs)
        {
            string fontName = this.getFontName(fs);
            // For PrimaryBold the fragment "Primary-Bold" matches an asset such as
            // "primary-bold.ttf". If several assets match, the order returned by the asset listing
            // decides which one wins.
            string fontFile = this.Assets.List("").FirstOrDefault((string f) => f.Contains(fontName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(fontFile))
            {
                // The exception message is the fragment that was searched for, not a full file
                // name.
                throw new FileNotFoundException(fontName);
            }
            return fontFile;
        }

        protected Android.Content.Res.AssetManager Assets
        {
            get
            {
                return Android.App.Application.Context.Assets;
            }
        }

        private string getFontName(FontStyle ft)
        {
            switch (ft)
            {
                case FontStyle.PrimaryRegular:
                    return "Primary-Regular";
                case FontStyle.PrimaryLight:
                    return "Primary-Light";
                case FontStyle.PrimaryBold:
                    return "Primary-Bold";
                case FontStyle.SecondaryRegular:
                    return "Secondary-Regular";
                case FontStyle.SecondaryLight:
                    return "Secondary-Light";
                case FontStyle.SecondaryBold:
                    return "Secondary-Bold";
                case FontStyle.AlternativeRegular:
                    return "Alternative-Regular";
                case FontStyle.AlternativeLight:
                    return "Alternative-Light";
                case FontStyle.AlternativeBold:
                    return "Alternative-Bold";
                default:
                    // A style with no case here throws rather than falling back to a default font.
                    throw new NotImplementedException();
            }
        }
    }
}
