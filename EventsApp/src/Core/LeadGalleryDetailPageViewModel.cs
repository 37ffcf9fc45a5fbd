/*
 * Shows one lead gallery photo and lets the user save a newly taken one with tags. An existing
 * gallery item's image is fetched through deferred content. A new photo is read from the local
 * cache by its file key. The constructor chooses the mode from whether galleryItem is null, and
 * Appearing resolves the image path once. SavePhoto stores the caller's stream through the camera
 * module, then registers the media with the lead module, alerts the user and pops the page.
 */
using System;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using Rg.Plugins.Popup.Contracts;
using ReactiveUI;
using Acr.UserDialogs;
using System.Reactive.Linq;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using System.Threading.Tasks;
using Nostromo;
using System.IO;
using Xamarin.Essentials;
using EventsWS;

namespace EventsApp.Core
{
	public class LeadGalleryDetailPageViewModel : BaseViewModel
	{
		private DeferredAppContentModule Content { get; set; }
		public ILocalStorageAppModule Local { get; set; }
		public LeadGenerationModule LeadModule { get; set; }
		private CameraModule CameraM { get; set; }

		string imagePath;
		public string ImagePath { get => imagePath; set => this.RaiseAndSetIfChanged(ref imagePath, value); }

		string tags;
		public string Tags { get => tags; set => this.RaiseAndSetIfChanged(ref tags, value); }

		bool isEditMode;
		public bool IsEditMode { get => isEditMode; set => this.RaiseAndSetIfChanged(ref isEditMode, value); }


		readonly LeadGalleryItem galleryItem;
		readonly string _fileKey;
		private readonly string leadContactEventId;
		Stream _lastStream = null;
		public LeadGalleryDetailPageViewModel(IAppCoreContext context, string leadContactEventId, LeadGalleryItem galleryItem = null, string fileKey = null, Stream stream = null) : base(context)
		{
			this.galleryItem = galleryItem;
			this.leadContactEventId = leadContactEventId;
			// Each "#" gets a space in front of it, so "#a#b" becomes " #a #b"; Tags stays null
			// when no gallery item is given.
			Tags = galleryItem?.Tags.Replace("#", " #");
			// An existing item supplies its own key, and the fileKey argument is then ignored.
			_fileKey = galleryItem != null ? galleryItem.FileKey : fileKey;
			_lastStream = stream;
		}

		/// <summary>
		/// Downloads the key only when it is not already fetched, then returns its local path in
		/// either case.
		/// </summary>
		private async Task<String> GetImage()
		{
			if (!Content.IsFetched(_fileKey))
			{
				await Content.Fetch(new string[] { _fileKey });
			}


			return Content.GetLocalPath(_fileKey);
		}

		/// <summary>
		/// Makes the setup below run on the first appearance only, not again when the page
		/// reappears after a pushed page is popped.
		/// </summary>
		private bool first = true;
		public override async Task Appearing()
		{
			await base.Appearing();
			if (first)
			{
				first = false;

				// Editing is on only for a new photo, since an existing gallery item has no file
				// key or stream argument to save.
				IsEditMode = galleryItem == null;

				if (galleryItem != null)
				{
					ImagePath = await GetImage();
				}
				else
				{
					// A new photo's key is resolved in LocalCache storage, where the caller is
					// expected to have placed it.
					ImagePath = Local.GetAbsoluteFullPath(StorageType.LocalCache, _fileKey);

				}
			}
		}

		public override Task Disappearing()
		{
			// Releases the stream handed in with a new photo; it is null when an existing item was
			// opened.
			_lastStream?.Dispose();
			return base.Disappearing();
		}

		/// <summary>
		/// Drops repeated SavePhoto calls while a save is still running.
		/// </summary>
		bool isBusy;
		public async Task SavePhoto()
		{
			if (!isBusy)
			{
				isBusy = true;

				bool saved = false;
				// The loading dialog covers both saves and closes before the result alert appears.
				using (UserDialogs.Instance.Loading())
				{
					var imgToSave = new GalleryLeadRequest { FileKey = _fileKey, Tags = Tags, IsVideo = false, LeadContactEventId = this.leadContactEventId };
					// The file is stored under its key before the gallery record that refers to
					// that key is created.
					await CameraM.SaveMedia(_fileKey, _lastStream);
					saved = await LeadModule.SaveLeadMediaGallery(imgToSave);
				}

				if (saved)
				{
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue("PhotoSaved"));
				}
				else
					await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorSavingPhoto"));

				isBusy = false;
				// The page is popped whether or not the save succeeded.
				await Navigator.PopAsync();
			}
		}

	}
}
