/*
 * Extends user commands with two actions. One launches another app by URL scheme and reports
 * success to a callback. The other copies a stream into a cache file and opens the system share
 * sheet for it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EventsApp
{
    public static class IUserCommandExtensions
    {
        public static void OpenApp(this IUserCommand cmd, string urlSchema, Action<bool> action)
        {
            // The launch result from the resolved IAppHandler is passed to the callback on the
            // main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                action.Invoke(await Container.Default.Resolve<IAppHandler>().LaunchApp(urlSchema));

            });
        }

        public static async Task SaveAndShareFileAsync(this IUserCommand cmd, Stream fileStream, string fileName)
        {
            // save to cache
            if (!Directory.Exists(FileSystem.CacheDirectory + "/temp/" + Environment.SpecialFolder.MyDocuments))
                Directory.CreateDirectory(FileSystem.CacheDirectory + "/temp/" + Environment.SpecialFolder.MyDocuments);

            // The enum concatenates by its name, so files land in the cache's temp/MyDocuments
            // folder, and an existing file with the same name is overwritten.
            var filepath = FileSystem.CacheDirectory + "/temp/" + Environment.SpecialFolder.MyDocuments + $"/{fileName}";

            await File.WriteAllBytesAsync(filepath, ReadFully(fileStream));

            await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(filepath, "application/pdf") });
        }

        private static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray(); 
            }
        }
    }
}
