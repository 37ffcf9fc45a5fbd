// Stand-in for Plugin.Media (package Xam.Plugin.Media): the camera and the photo gallery. A photo
// taken or picked is the image file named by the setting EVENTSAPP_PHOTO_FILE, else a blank image;
// either way it is written as a new JPEG file in the temp folder, sized by PhotoSize and encoded
// with CompressionQuality, as the camera would save it.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;
using Xamarin.Forms.Platform.Text;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        internal MediaImplementation()
        {
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Task.Run(() => Capture("camera", options.PhotoSize, options.CompressionQuality));
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            options = options ?? new PickMediaOptions();
            return Task.Run(() => Capture("gallery", options.PhotoSize, options.CompressionQuality));
        }

        static MediaFile Capture(string from, PhotoSize size, int quality)
        {
            var source = Environment.GetEnvironmentVariable("EVENTSAPP_PHOTO_FILE");
            SKBitmap bitmap = null;
            if (!string.IsNullOrEmpty(source) && File.Exists(source))
                bitmap = SKBitmap.Decode(source);
            if (bitmap == null)
            {
                source = "blank image";
                bitmap = new SKBitmap(1200, 1600);
                bitmap.Erase(SKColors.White);
            }

            using (bitmap)
            {
                var scale = size == PhotoSize.Small ? 0.25 : size == PhotoSize.Medium ? 0.5 : 1;
                var info = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
                using (var resized = bitmap.Resize(info, SKFilterQuality.Medium))
                using (var image = SKImage.FromBitmap(resized))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, quality > 0 && quality <= 100 ? quality : 100))
                {
                    var path = Path.Combine(Path.GetTempPath(), $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.jpg");
                    using (var file = File.Create(path))
                        data.SaveTo(file);
                    Screen.Notice($"Photo from the {from} ({source}): {path}");
                    return new MediaFile(path, () => File.OpenRead(path));
                }
            }
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small,
        Medium,
        Full
    }

    public enum CameraDevice
    {
        Rear,
        Front
    }

    public class PickMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;

        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
    }

    public class StoreCameraMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;

        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;

        public bool SaveToAlbum { get; set; }

        /// <summary>This machine has one camera (the photo file), so either device gives it.</summary>
        public CameraDevice DefaultCamera { get; set; }
    }

    /// <summary>A photo file; each GetStream gives a new stream of it, which outlives Dispose.</summary>
    public class MediaFile : IDisposable
    {
        readonly Func<Stream> streamGetter;
        bool disposed;

        public MediaFile(string path, Func<Stream> streamGetter)
        {
            Path = path;
            this.streamGetter = streamGetter;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(MediaFile));
            return streamGetter();
        }

        /// <summary>The photos written here carry no rotation, so this is the file as it is.</summary>
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();

        public void Dispose()
        {
            disposed = true;
        }
    }
}
