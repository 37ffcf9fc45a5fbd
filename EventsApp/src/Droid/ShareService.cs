/*
 * Re-encodes an image file as PNG under the fixed name photo.png in the app's external files
 * folder. It then opens the system share chooser for that file through a FileProvider content URI.
 * Each call replaces the previous copy, and every exception is caught without being reported.
 */
using System;
using System.IO;
using EventsApp.Core;
using Nostromo;
using System.Threading.Tasks;

namespace EventsApp.Droid
{
    [DependencyAttribute]
    public class ShareService : IShareService
    {
        public async Task ShareImage(string title, string filePath)
        {
            try
            {
                var fileName = $"photo.png";
                var dir = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.GetExternalFilesDir("").AbsolutePath;
                var path = Path.Combine(dir, fileName);
                using (var bitmapStamped = Android.Graphics.BitmapFactory.DecodeFile(filePath))
                {
                    // Deleting first means each call writes a fresh file under the same name.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Delete))
                    {
                        // PNG is lossless, so the quality value of 100 has no effect.
                        bitmapStamped.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, stream);
                    }
                    bitmapStamped.Recycle();
                    bitmapStamped.Dispose();
                }
                var imageFile = new Java.IO.File(path);
                // The authority is the package name plus ".fileprovider", which must match a
                // FileProvider declared for the app; otherwise GetUriForFile throws and the outer
                // catch ends the call.
                var imageUri = AndroidX.Core.Content.FileProvider.GetUriForFile(
                            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.BaseContext,
                            Android.App.Application.Context.ApplicationContext.PackageName + ".fileprovider", imageFile);
                var shareIntent = new Android.Content.Intent(Android.Content.Intent.ActionSend);
                shareIntent.SetType("image/*");
                shareIntent.PutExtra(Android.Content.Intent.ExtraStream, imageUri);
                // These grants let the receiving app open the content URI without storage
                // permission of its own.
                shareIntent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission | Android.Content.ActivityFlags.GrantWriteUriPermission);
                try
                {
                    Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivity(Android.Content.Intent.CreateChooser(shareIntent, title));
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
