/*
 * Lists lead gallery media, either for an event or for a contact filtered by a search request.
 * Each item becomes a media view model with a resized thumbnail key. The items are then cut into
 * rows of `sequence` items that fill Source. Tapping an item opens a video page when it has a
 * direct link, and the photo detail page otherwise. TakePhoto and TakePhotoGallery send a captured
 * or picked photo to the detail page in new-photo mode. IsBusy turns off every item command while
 * one is navigating.
 */
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using Rg.Plugins.Popup.Contracts;
using Acr.UserDialogs;
using MvvmHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Nostromo;
using System.IO;

namespace EventsApp.Core
{
    public class LeadGalleryPageViewModel : BaseViewModel
    {
        public LeadGenerationModule LeadModule { get; set; }
        public DeferredAppContentModule Content { get; set; }
        private CameraModule CameraM { get; set; }

        /// <summary>
        /// Number of items per row, and also the divisor for the thumbnail width.
        /// </summary>
        int sequence = 2;
        ExtraObservableCollection<MediaGroupItemsViewModel> _source;
        public ExtraObservableCollection<MediaGroupItemsViewModel> Source { get => _source; set => this.RaiseAndSetIfChanged(ref _source, value); }

        readonly string _eventId;
        private Models.SearchGalleryRequest searchRequest;
        private string _contactId;
        bool _isBusy;
        public bool IsBusy { get => _isBusy; set => this.RaiseAndSetIfChanged(ref _isBusy, value); }

        IEnumerable<LeadGalleryItem> _images;
        bool _isGalleryEvent;
        public bool IsGalleryEvent { get => _isGalleryEvent; set => this.RaiseAndSetIfChanged(ref _isGalleryEvent, value); }

        public LeadGalleryPageViewModel(IAppCoreContext context, string eventId, string contactId = null, bool isGalleryEvent = true, Models.SearchGalleryRequest search = null) : base(context)
        {
            _eventId = eventId;
            _source = new ExtraObservableCollection<MediaGroupItemsViewModel>();
            searchRequest = search;
            _contactId = contactId;
            IsGalleryEvent = isGalleryEvent;
        }

        public override void Load()
        {
            base.Load();
            Title = Catalog.GetValue("Gallery");
        }
        public override async Task Appearing()
        {
            await base.Appearing();

            // Loads again on every appearance, so returning from a detail page picks up newly
            // saved photos.
            using (var load = UserDialogs.Instance.Loading(""))
            {
                try
                {
                    if (IsGalleryEvent)
                        _images = await this.LeadModule.GetLeadMediaGallery(_eventId);
                    else
                        _images = await this.LeadModule.GetLeadMediaGalleryForContact(_contactId, searchRequest);
                    // An empty contact search closes the loading dialog first, so the NoImages
                    // alert is visible, and then pops.
                    if (!IsGalleryEvent && !_images.Any())
                    {
                        load?.Dispose();
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue("NoImages"));
                        await Navigator.PopAsync();
                    }
                    var items = new List<MediaItemViewModel>();
                    foreach (var img in _images)
                    {
                        var media = new MediaItem
                        {
                            Name = img.Name,
                            ImageKey = img.FileKey,
                            ThumbKey = img.ThumbKey,
                            Link = img.DirectLink,
                            IsVideo = !String.IsNullOrEmpty(img.DirectLink)
                        };

                        items.Add(new MediaItemViewModel(Content)
                        {
                            Item = CreateThumbKey(media),
                            ItemCommand = ReactiveCommand.CreateFromTask(() => OpenImageDetail(img.FileKey), this.WhenAnyValue(x => x.IsBusy).Select(busy => !busy))
                        });
                    }
                    PopulateViewModels(items);
                }
                catch (Exception)
                {
                    load.Dispose();
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorPageCreation"));
                    await Navigator.PopAsync();
                }
            }
        }
        /// <summary>
        /// Replaces the item's own thumb key with a resized key made from the image key, at display
        /// width divided by sequence. For example, 1080 pixels / 2 gives 540.
        /// </summary>
        private MediaItem CreateThumbKey(MediaItem media)
        {
            media.ThumbKey = media.ImageKey.GetKeyImageResized(Measures.DisplayWidth_Pixel / this.sequence);
            return media;
        }
        /// <summary>
        /// Splits items into groups of `sequence`, with any remainder in a last, shorter group. For
        /// example, 5 items with sequence 2 give groups of 2, 2 and 1. An empty list leaves Source
        /// cleared with no groups.
        /// </summary>
        private void PopulateViewModels(List<MediaItemViewModel> items)
        {
            this.Source.Clear();
            IEnumerable<MediaItemViewModel> values = items.ToList();
            int numOfItems = values.Count();
            bool checkItems = true;
            int start = 0;
            while (checkItems)
            {

                if (numOfItems >= this.sequence)
                {
                    var list = values.Skip(start).Take(this.sequence);
                    this.Source.Add(new MediaGroupItemsViewModel { Items = list.ToArray(), ImagesNo = list.Count() });
                    start += this.sequence;
                    numOfItems -= this.sequence;
                }
                else
                {
                    if (numOfItems > 0)
                    {
                        var list = values.Skip(start).Take(numOfItems);
                        this.Source.Add(new MediaGroupItemsViewModel { Items = list.ToArray(), ImagesNo = list.Count() });

                    }
                    checkItems = false;
                }
            }
        }

        /// <summary>
        /// Looks the tapped key up in the loaded items. A direct link opens the video page;
        /// otherwise the detail page opens with _eventId as its leadContactEventId. IsBusy is held
        /// for another 200 ms after the push and is reset in finally even if navigation throws.
        /// </summary>
        private async Task OpenImageDetail(string filekey)
        {
            if (!IsBusy)
            {
                try
                {
                    IsBusy = true;
                    var item = _images.FirstOrDefault(im => im.FileKey.Equals(filekey));
                    if (!String.IsNullOrEmpty(item.DirectLink))
                    {
                        await Navigator.PushAsync(Build.ViewModel(() => new VideoPageViewModel(Context, item.DirectLink)), true);
                    }
                    else
                    {
                        await Navigator.PushAsync(Build.ViewModel(() => new LeadGalleryDetailPageViewModel(Context, _eventId, item, null, null)), true);
                    }
                    await Task.Delay(200);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// The camera module calls back with the photo's path and stream, which open the detail
        /// page in new-photo mode. The photo's storage folder is gallery/{eventId}.
        /// </summary>
        public async Task TakePhoto()
        {
            await CameraM.TakePhoto(async (string photoPath, Stream photoStream) =>
            {
                await Navigator.PushAsync(Build.ViewModel(() => new LeadGalleryDetailPageViewModel(Context, _eventId, null, photoPath, photoStream)), true);
            },
            $"gallery/{_eventId}");
        }

        /// <summary>
        /// Same flow as TakePhoto, but the photo is picked from the device gallery.
        /// </summary>
        public async Task TakePhotoGallery()
        {
            await CameraM.TakeGallery(async (string photoPath, Stream photoStream) =>
            {
                await Navigator.PushAsync(Build.ViewModel(() => new LeadGalleryDetailPageViewModel(Context, _eventId, null, photoPath, photoStream)), true);
            },
            $"gallery/{_eventId}", false);
        }
    }
}
