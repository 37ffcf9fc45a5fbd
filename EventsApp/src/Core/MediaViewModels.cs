/*
 * Holds the cells of one grid row and thumbnail cells that download their image only while
 * visible. The view sets Visiting. Values are sampled every 250 ms, and when the sampled
 * visibility changes to visible without a thumbnail, a fetch is requested. A static dictionary
 * shared by all cells records keys in flight, and entries older than five minutes are retried. On
 * success ThumbUrl receives the local path and sampling stops.
 */
using System;
using System.Reactive.Subjects;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace EventsApp.Core
{
	public class MediaGroupItemsViewModel : ReactiveObject
	{
		MediaItemViewModel[] _items;

		public MediaItemViewModel[] Items
		{
			get { return _items; }
			set
			{
				this.RaiseAndSetIfChanged(ref _items, value);
			}
		}

		int _imageNo;

		public int ImagesNo
		{
			get { return _imageNo; }
			set
			{
				this.RaiseAndSetIfChanged(ref _imageNo, value);
			}
		}
	}

	public class MediaItemViewModel : BaseCellViewModel
	{
		MediaItem _item;

		private static ConcurrentDictionary<string, DateTime> s_fetching = new ConcurrentDictionary<string, DateTime>();

		private IDisposable visitingWaiter;

		int visiting;
		private ISubject<int> visitingSubject;

		AppCore.DeferredAppContentModule.DeferredAppContentModule _content;
		public MediaItemViewModel(AppCore.DeferredAppContentModule.DeferredAppContentModule content)
		{
			visitingSubject = new Subject<int>();
			_content = content;
		}

		public MediaItem Item
		{
			get { return _item; }
			set
			{
				this.RaiseAndSetIfChanged(ref _item, value);
			}
		}

		public int Visiting
		{
			get { return visiting; }
			set
			{
				this.RaiseAndSetIfChanged(ref visiting, value);

				// The sampler is created lazily, only while no thumbnail is known, and is disposed
				// once a fetch succeeds or the cell stops being visible.
				if (_thumbUrl == null && visitingWaiter == null)
				{
					// Sample emits only when a value arrived within the window. Together with
					// DistinctUntilChanged, a fetch is requested only when the cell becomes
					// visible, not on every update.
					visitingWaiter = visitingSubject.Sample(TimeSpan.FromMilliseconds(250))
					                                .Select(v => v > 0)
					                                .DistinctUntilChanged()
					                                .Subscribe(visiting =>
					{
						if (visiting && string.IsNullOrEmpty(_thumbUrl))
						{
							this.FetchImageAsync(_item.ThumbKey);
						}
						else if (!visiting)
						{
							visitingWaiter?.Dispose();
							visitingWaiter = null;
						}
					});
				}

				// The value is pushed after the sampler is created, so the first value reaches it.
				visitingSubject.OnNext(visiting);
			}
		}

		#region Image Fetching 

		private string _thumbUrl;
		public string ThumbUrl
		{
			get
			{
				if (_thumbUrl == null)
				{
					// A missing thumbnail is exposed to the view as an empty string rather than
					// null.
					return "";
				}
				return _thumbUrl;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _thumbUrl, value);
			}
		}


		/// <summary>
		/// Only the cell whose call registered the key receives ThumbUrl from that download.
		/// Another cell asking for the same key while it runs gets nothing from it and must become
		/// visible again to retry. A failed fetch only removes the key.
		/// </summary>
		private void FetchImageAsync(string fileKey)
		{
			DateTime registered = s_fetching.GetOrAdd(fileKey,
			fk => {
				Globals.UIMainScheduler.PostAtFrontAsync(
					async ct => {
						await Task.Yield();
						await _content.Fetch(new[] { fk });
						var fetched = _content.IsFetched(fk);
						DateTime removedValue;
						s_fetching.TryRemove(fk, out removedValue);
						if (fetched)
						{
							visitingWaiter?.Dispose();
							visitingWaiter = null;
							ThumbUrl = _content.GetLocalPath(fk);
						}
					});
					return DateTime.Now;
			});

			TimeSpan elapsed = DateTime.Now - registered;
			// A registration older than five minutes is treated as stuck. It is removed and
			// requested again, and only the caller whose TryRemove succeeds restarts it.
			if(elapsed.TotalMinutes > 5 )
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
