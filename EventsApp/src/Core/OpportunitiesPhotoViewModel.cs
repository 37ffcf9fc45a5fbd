/*
 * Photo step with up to four slots, each pairing a content key (guid1 to guid4) with an image
 * source that shows a placeholder until a photo is set. Appearing reloads the slots from the
 * manager's stored JSON array of keys. Tapping a slot offers gallery or camera, and the chosen
 * photo is stored in the content module under a new Guid before its local path is shown. Save
 * collects the non-empty keys in slot order under the step's first answer Guid. Content must be
 * assigned before Appearing or any photo is taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using EventsWS;
using MvvmHelpers;
using Nostromo.Navigation;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ReactiveUI;
using Newtonsoft.Json.Linq;

namespace EventsApp.Core
{
	public class OpportunitiesPhotoViewModel : OpportunitiesBasePageViewModel
	{
		public DeferredAppContentModule Content { get; set; }

		public ICommand PhotoTapCommand { get; set; }
		string imageSource1 = cameraPlaceholder;
		string guid1;
		public string ImageSource1
		{
			get
			{
				return imageSource1;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref imageSource1, value);
			}
		}

		string imageSource2 = cameraPlaceholder;
		string guid2;
		public string ImageSource2
		{
			get
			{
				return imageSource2;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref imageSource2, value);
			}
		}

		string imageSource3 = cameraPlaceholder;
		string guid3;
		public string ImageSource3
		{
			get
			{
				return imageSource3;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref imageSource3, value);
			}
		}

		string imageSource4 = cameraPlaceholder;
		string guid4;
		public string ImageSource4
		{
			get
			{
				return imageSource4;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref imageSource4, value);
			}
		}

		const string cameraPlaceholder = "camera_lead_placeholder";

		public OpportunitiesPhotoViewModel(IAppCoreContext context, bool isFirst, bool isLast, string title, IEnumerable<FieldElement> answers, OpportunitiesManager opManager) : base(context, isFirst, isLast, title, answers, opManager)
		{
			// The command parameter is the slot number as a string, such as "1".
			PhotoTapCommand = ReactiveCommand.Create((string i) => 
			{
				TapOnPhoto(i);
			});

		}

		private void ResetImageSource()
		{
			ImageSource1 = cameraPlaceholder;
			ImageSource2 = cameraPlaceholder;
			ImageSource3 = cameraPlaceholder;
			ImageSource4 = cameraPlaceholder;
		}
		public override Task Appearing()
		{
			// Only the first answer's Guid is read, because this step keeps all of its photos
			// under one key.
			var val = OpManager.Answers[Answers.FirstOrDefault().Guid];
			if (val != null)
			{
				// Slots are reset to the placeholder only when a stored value exists, so an absent
				// answer leaves the current images in place.
				ResetImageSource();
				// A stored value that is not a JArray yields an empty list, leaving every slot on
				// the placeholder.
				var listofimages = (val as JArray)?.ToObject<List<string>>() ?? new List<string>();
				for (int i = 1; i <= listofimages.Count(); i++)
				{					
					int j = i - 1;					
					// Position i maps to slot i, and the default branch takes every key from the
					// fourth on, so with five keys slot 4 ends up holding the fifth.
					switch (i)
					{
						case 1:
							guid1 = listofimages.ElementAt(j);
							ImageSource1 = Content.GetLocalPath(guid1);
							break;
						case 2:
							guid2 = listofimages.ElementAt(j);
							ImageSource2 = Content.GetLocalPath(guid2);
							break;
						case 3:
							guid3 = listofimages.ElementAt(j);
							ImageSource3 = Content.GetLocalPath(guid3);
							break;
						default:
							guid4 = listofimages.ElementAt(j);
							ImageSource4 = Content.GetLocalPath(guid4);
							break;
					}
				}
				
			}
			return base.Appearing();
		}

		private void TapOnPhoto(string photoIndex)
		{
			// Cancel has no action; Gallery and Camera both call TakePhoto with the tapped slot.
			UserDialogs.Instance.ActionSheet(new ActionSheetConfig
			{
				Options = new List<ActionSheetOption> {
					new ActionSheetOption(Catalog.GetValue("Gallery"),async () => await TakePhoto(photoIndex,true)),
					new ActionSheetOption(Catalog.GetValue("Camera"),async () => await TakePhoto(photoIndex,false)),
					new ActionSheetOption(Catalog.GetValue("Cancel"), null)
				}
			});
		}

		public async Task TakePhoto(string photoIndex, bool fromGallery = false)
		{
			MediaFile photo;

			if (fromGallery)
			{
				// Both sources request small photos at compression quality 20, and camera shots
				// are not saved to the album.
				photo = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
				{
					CompressionQuality = 20,
					PhotoSize = PhotoSize.Small
				});
			}
			else
			{
				photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
				{
					SaveToAlbum = false,
					DefaultCamera = CameraDevice.Rear,
					CompressionQuality = 20,
					PhotoSize = PhotoSize.Small,
				});
			}
			// A cancelled pick or capture returns null and leaves the slot as it was.
			if (photo == null)
				return;
			try
			{
				var fotoStream = photo.GetStream();

				photo.Dispose();
				fotoStream.Position = 0;

				// Each photo gets a new Guid key, so replacing a slot's photo stores a new item
				// rather than overwriting the old one.
				var guid = Guid.NewGuid().ToString();
				// If storing fails, the slot keeps its previous key and image.
				if (!await StoreContent(guid, fotoStream))
					return;
				// Any index other than "1", "2" or "3" fills slot 4.
				switch (photoIndex)
				{
					case "1":
						guid1 = guid;
						ImageSource1 = Content.GetLocalPath(guid);
						break;
					case "2":
						guid2 = guid;
						ImageSource2 = Content.GetLocalPath(guid);
						break;
					case "3":
						guid3 = guid;
						ImageSource3 = Content.GetLocalPath(guid);
						break;
					default:
						guid4 = guid;
						ImageSource4 = Content.GetLocalPath(guid);
						break;
				}

			}
			catch (Exception ex)
			{
				// Failures while reading or storing are only written to the console; no error is
				// shown to the user.
				Console.WriteLine(ex.Message);
			}
		}

		async Task<bool> StoreContent(string key, Stream fotoStream)
		{
			var res = await Content.Store(key, fotoStream);

			// For a deferred content module, the method waits until the deferred sync has finished
			// before reporting the store result.
			if (Content is DeferredAppContentModule)
			{
				await Content.WaitForDeferredSyncTerminated();
			}

			return res.Success;
		}

		protected override void Save()
		{
			// Empty slots are skipped, so the keys are compacted. Photos in slots 1 and 3 save as
			// a two-item list, which Appearing later shows in slots 1 and 2.
			IList<string> listOfPhotos= new List<string>();
			savePhotos(listOfPhotos,guid1);
			savePhotos(listOfPhotos,guid2);
			savePhotos(listOfPhotos,guid3);
			savePhotos(listOfPhotos,guid4);
			var dictionaryOfImages=new Dictionary<string,object>
			{
				{ Answers.FirstOrDefault().Guid, listOfPhotos }
			};
			OpManager.Save(dictionaryOfImages);
		}
		private void savePhotos(IList<string> photos, string guid)
		{
			if (!string.IsNullOrEmpty(guid))
			{
				photos.Add(guid);
			}
		}
	}
}
