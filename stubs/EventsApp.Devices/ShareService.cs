// Stand-in for Droid/ShareService.cs (the image re-written as photo.png and offered to the phone's
// share chooser): the PNG goes into the "shared" folder of the app's data and is shown on the text
// screen. As on Android, every share replaces the last one's file and errors are swallowed.
using System;
using System.IO;
using System.Threading.Tasks;
using EventsApp.Core;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class ShareService : IShareService
    {
        /// <summary>The folder standing for the apps a file is shared with.</summary>
        public static string Folder => Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "shared")).FullName;

        public Task ShareImage(string title, string filePath)
        {
            try
            {
                var path = Path.Combine(Folder, "photo.png");
                using (var bitmap = SKBitmap.Decode(filePath))
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Delete))
                {
                    data.SaveTo(stream);
                }
                Screen.Notice($"Shared {title}: {path}");
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }
    }
}
