using System;
using System.IO;
using System.Threading.Tasks;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace EventsApp.Core
{
    /// <summary>
    /// Photos from the camera or the gallery: each one is kept in the local cache under a new
    /// content key in the given folder and handed on (key, stream); SaveMedia stores it as content.
    /// </summary>
    public class CameraModule : IAppModule
    {
        private readonly ILocalStorageAppModule _local;
        private readonly DeferredAppContentModule _content;

        public IAppCoreContext Context { get; set; }

        public CameraModule(ILocalStorageAppModule local, DeferredAppContentModule content)
        {
            _local = local;
            _content = content;
        }

        public async Task TakePhoto(Func<string, Stream, Task> onTaken, string folder)
        {
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                SaveToAlbum = false,
                DefaultCamera = CameraDevice.Rear,
                CompressionQuality = 20,
                PhotoSize = PhotoSize.Small
            });
            await Deliver(file, onTaken, folder);
        }

        /// <summary>
        /// fullSize false picks the photo small and compressed, as the camera takes it.
        /// </summary>
        public async Task TakeGallery(Func<string, Stream, Task> onPicked, string folder, bool fullSize)
        {
            var file = await CrossMedia.Current.PickPhotoAsync(fullSize ? new PickMediaOptions() : new PickMediaOptions
            {
                CompressionQuality = 20,
                PhotoSize = PhotoSize.Small
            });
            await Deliver(file, onPicked, folder);
        }

        /// <summary>
        /// Stores the stream from its start under the key (uploaded now, or later when offline).
        /// </summary>
        public async Task<bool> SaveMedia(string fileKey, Stream stream)
        {
            if (stream.CanSeek)
                stream.Position = 0;
            var response = await _content.Store(fileKey, stream);
            return response.Success;
        }

        private async Task Deliver(MediaFile file, Func<string, Stream, Task> handler, string folder)
        {
            // A null file means the user cancelled.
            if (file == null)
                return;

            var key = $"/{folder.Trim('/')}/{Guid.NewGuid():N}.jpg";
            using (file)
            using (var source = file.GetStreamWithImageRotatedForExternalStorage())
            using (var target = await _local.OpenWrite(StorageType.LocalCache, key))
                await source.CopyToAsync(target);

            await handler(key, await _local.OpenRead(StorageType.LocalCache, key));
        }
    }
}
