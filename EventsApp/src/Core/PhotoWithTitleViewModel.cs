/*
 * A cell showing a text caption with an image whose local file is fetched lazily from deferred
 * content storage. Reading ImageSource while it is null starts FetchCardImageAsync with ImageUrl
 * and returns null. When the fetch ends, ImageSource is set to the local path for the display
 * width, or to an empty string if the file was not fetched, and the change notification makes the
 * view read it again.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using AppCore.DeferredAppContentModule;
using System.Reactive.Disposables;
using System.Reactive;
using ReactiveUI;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public class PhotoWithTitleViewModel : BaseCellViewModel
    {
        public ICommand PhotoTapCommand { get; set; }
        public ICommand ViewPhotoCommand { get; set; }
        AppCore.DeferredAppContentModule.DeferredAppContentModule _content;

        private string text;
        public string Text
        {
            get { return text; }
            set { this.RaiseAndSetIfChanged(ref text, value); }
        }

        public string ImageUrl { get; set; }

        private string imageSource;
        public string ImageSource
        {
            get
            {
                // The empty string set after a failed fetch is not null, so a failed image is not
                // requested again on later reads.
                if (imageSource == null)
                {
                    FetchCardImageAsync(ImageUrl);
                    return null;
                }
                else
                {
                    return imageSource;
                }
            }
            set { this.RaiseAndSetIfChanged(ref imageSource, value); }
        }

        public PhotoWithTitleViewModel(AppCore.DeferredAppContentModule.DeferredAppContentModule content)
        {
            _content = content;
        }

        public void FetchCardImageAsync(string fileKey)
        {
            Globals.UIMainScheduler.PostAtFrontAsync(async ct =>
            {
                ImageUrl = fileKey;

                await Task.Yield();

                //Fetch the file's content from Deferred Content Local Storage.
                await _content.FetchForSize(new[] { fileKey }, Measures.DisplayWidth_Pixel);

                // The fetch and the lookups all use the display width in pixels, so the checked
                // size matches the one requested.
                bool fetched = _content.IsFetchedForSize(fileKey, Measures.DisplayWidth_Pixel);

                if (!fetched)
                {
                    ImageSource = "";
                    return;
                }

                ImageSource = _content.GetLocalPathForSize(fileKey, Measures.DisplayWidth_Pixel);
            });
        }
    }
}
