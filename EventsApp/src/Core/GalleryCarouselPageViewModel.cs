/*
 * Drives a full-screen image carousel built from a list of media items, starting at a given
 * position. Scrolling is turned off while any item reports that it is being panned. Sharing first
 * checks storage permission, then resolves the current item's local file path and passes it to the
 * share service. Each item starts its own image download the first time the view reads ImagePath.
 * A static dictionary of keys in flight lets items with the same key wait for one download, and a
 * static subject announces finished keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MvvmHelpers;
using Newtonsoft.Json;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using Plugin.Permissions.Abstractions;
using ReactiveUI;
using System.Reactive.Concurrency;
using System.Windows.Input;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using System.Reactive;
using Plugin.Permissions;
using System.Reactive.Subjects;

namespace EventsApp.Core
{
	public class GalleryCarouselPageViewModel : BaseViewModel
	{
		private bool enabledScroll;
		private int position;
		private IList<GalleryItem> items;
		private IDisposable token;

		public AppCore.DeferredAppContentModule.DeferredAppContentModule Content { get; set; }

		public IShareService ShareS { get; set; }

		public ICommand ShareItemCommand { get; set; }

		public ICommand CloseCommand { get; set; }

		public bool EnabledScroll
		{
			get { return enabledScroll; }
			set 
			{
				this.RaiseAndSetIfChanged(ref enabledScroll, value);
			}
		}
		public int Position
		{
			get { return position; }
			set
			{
				this.RaiseAndSetIfChanged(ref position, value);
			}
		}

		public IList<GalleryItem> Items
		{
			get { return items; }
			set
			{
				this.RaiseAndSetIfChanged(ref items, value);
			}
		}

		public GalleryCarouselPageViewModel(AppCore.Interfaces.IAppCoreContext context, IEnumerable<MediaItem> images, int currentPosition) : base(context)
		{

			Items = new List<GalleryItem>();

			Position = currentPosition;

			CloseCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				await Navigator.PopAsync(false);
			});

			ShareItemCommand = ReactiveCommand.CreateFromTask(() => ShareItem());

			foreach (var i in images)
			{
				Items.Add(new GalleryItem(Content)
				{
					ImageKey = i.ImageKey,
					IsLocal = i.IsLocal,
					IsPanning = false,
					TapCommand = !string.IsNullOrEmpty(i.Link) ? ReactiveCommand.CreateFromTask(async () =>
					{
						await Pages.NavigatePage(i.Link,Navigator, null,null);
					}) : null
				});		
			}

			// Merges the IsPanning streams of the items present at this point, so the most recent
			// change from any item decides EnabledScroll. WhenAnyValue emits each current value at
			// once, so scrolling starts enabled because every item begins with IsPanning false.
			token = Items
				.ToObservable()
				.SelectMany(x => x.WhenAnyValue(i => i.IsPanning))
				.Subscribe(panning => EnabledScroll = !panning
			             );

		}

		public override Task Disappearing()
		{
			// Disposing the token stops the panning subscription, so the items no longer write to
			// EnabledScroll after the page is gone.
			token?.Dispose();
			token = null;
			return base.Disappearing();
		}

		/// <summary>
		/// Setting every item back to false also re-enables scrolling through the panning
		/// subscription.
		/// </summary>
		public void ResetPanning()
		{
			foreach (var i in Items)
			{
				i.IsPanning = false;
			}
		}

		private async Task ShareItem()
		{
			if (await AskForPermission())
			{
				string path = "";
				using (UserDialogs.Instance.Loading())
				{
					// Position must be a valid index into Items, because ElementAt throws when it
					// is out of range.
					var item = Items.ElementAt(Position);
					if (item.IsLocal)
					{
						path = item.ImageKey;
					}
					else
					{
						// Remote items are shared from their local copy, so the path comes from
						// the content module instead of the key.
						path = Content.GetLocalPath(item.ImageKey);
					}
				}
				// The loading dialog is already closed here, so the share sheet is not covered by
				// it.
				await ShareS.ShareImage("", path);
			}
		}

		private async Task<bool> AskForPermission()
		{
			try
			{
				// If permission is missing, the rationale alert is shown only when the platform
				// asks for it, and then storage is requested. The status is updated only if the
				// result contains the storage entry. Any exception is logged and treated as
				// denied.
				var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
				if (status != PermissionStatus.Granted)
				{
					if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
					{
						await UserDialogs.Instance.AlertAsync(Catalog.GetValue("StoragePermission"), null, Catalog.GetValue("Ok"));
					}

					var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
					if (results.ContainsKey(Permission.Storage))
					{
						status = results[Permission.Storage];
					}
				}

				return status == PermissionStatus.Granted;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return false;
			}
		}


		public class GalleryItem : ReactiveObject
		{
			private bool isPanning;

			private readonly AppCore.DeferredAppContentModule.DeferredAppContentModule _content;

			public GalleryItem(AppCore.DeferredAppContentModule.DeferredAppContentModule content)
			{
				_content = content;
			}

			public bool IsPanning
			{
				get { return isPanning; }
				set
				{
					this.RaiseAndSetIfChanged(ref isPanning, value);
				}
			}

			public string ImageKey { get; set; }

			public ICommand TapCommand { get; set; }

			public bool IsLocal { get; set; }

			#region Image Fetching 

			/// <summary>
			/// Maps each image key to the time its download was registered. The dictionary is
			/// static, so it is shared by every item of every carousel.
			/// </summary>
			private static ConcurrentDictionary<string, DateTime> s_fetching = new ConcurrentDictionary<string, DateTime>();

			/// <summary>
			/// Emits a key after each completed fetch attempt, whether it succeeded or failed, so
			/// items waiting on that key can react.
			/// </summary>
			private static readonly Subject<string> s_fetched = new Subject<string>();

			/// <summary>
			/// Runs for items that found a download already in flight. The path is applied only if
			/// the fetch succeeded and this item still shows that key. Otherwise fetching is
			/// cleared so a later ImagePath read tries again.
			/// </summary>
			private void ApplyFetched(string key)
			{
				visitingWaiter?.Dispose();
				visitingWaiter = null;
				if (_content.IsFetched(key) && ImageKey == key)
				{
					ImagePath = _content.GetLocalPath(key);
				}
				else
				{
					fetching = false;
				}
			}

			private bool fetching;

			private string imagePath;
			public string ImagePath
			{
				get
				{
					// Reading ImagePath from the view starts the download lazily; the fetching
					// flag stops repeated reads from queuing more work, and it is reset only when
					// another item's fetch of the same key fails.
					if (string.IsNullOrEmpty(imagePath) && !fetching)
					{
						fetching = true;
						Task.Run(() => { this.FetchImageAsync(ImageKey); });
					}

					if (string.IsNullOrEmpty(imagePath))
					{
						return "blank";
					}
					else
					{
						return imagePath;
					}
				}
				set
				{
					this.RaiseAndSetIfChanged(ref imagePath, value);
				}
			}

			private IDisposable visitingWaiter;

			private void FetchImageAsync(string fileKey)
			{
				bool added = false;
				// The added flag records whether this call created the entry. Only in that case
				// does the factory post the download at the front of the UI scheduler.
				DateTime registered = s_fetching.GetOrAdd(fileKey, fk =>
				{
					added = true;
					Globals.UIMainScheduler.PostAtFrontAsync(async ct =>
					{
						await Task.Yield();
						await _content.Fetch(new[] { fk });
						var fetched = _content.IsFetched(fk);
						DateTime removedValue;
						// The key is removed before it is announced, so a waiter that checks the
						// dictionary after the announcement sees the download as finished.
						s_fetching.TryRemove(fk, out removedValue);
						s_fetched.OnNext(fk);
						if (fetched)
						{
							visitingWaiter?.Dispose();
							visitingWaiter = null;
							if (ImageKey == fk)
							{
								ImagePath = _content.GetLocalPath(fk);
							}
						}
					});
					return DateTime.Now;
				});

				if (!added)
				{
					visitingWaiter?.Dispose();
					// Another request already owns the download, so this item subscribes for the
					// first announcement of the same key.
					visitingWaiter = s_fetched
						.Where(k => k == fileKey)
						.Take(1)
						.Subscribe(k => ApplyFetched(k));
					// If the key is already gone, the announcement may have been published before
					// the subscription existed, so ApplyFetched is posted directly.
					if (!s_fetching.ContainsKey(fileKey))
					{
						Globals.UIMainScheduler.PostAtFrontAsync(async ct =>
						{
							await Task.Yield();
							ApplyFetched(fileKey);
						});
					}
				}

				TimeSpan elapsed = DateTime.Now - registered;
				// An entry older than five minutes counts as stuck. For example, an entry
				// registered 6 minutes ago gives 6 > 5, so it is removed and fetched again. The
				// TryRemove check means only the caller that removes it restarts the download.
				if (elapsed.TotalMinutes > 5)
				{
					DateTime removedValue;
					if (s_fetching.TryRemove(fileKey, out removedValue))
					{
						this.FetchImageAsync(fileKey);
					}
				}
			}
			#endregion
		}
	}
}
