/*
 * Builds a two-column thumbnail grid from the page payload. On the first appearance after Load,
 * the payload's "contents" JSON is parsed into media items. Each item gets a thumbnail key sized
 * to the column width and a cell view model, and the cells are split into rows. Tapping a
 * thumbnail either follows its link or pushes a carousel that opens at that image. IsBusy disables
 * every cell command while a navigation is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MvvmHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
	public class GalleryPageViewModel : BaseViewModel
	{
		AppPagesModule.AppPage _page;

		MvvmHelpers.ExtraObservableCollection<MediaGroupItemsViewModel> _source;
		private AppCore.DeferredAppContentModule.DeferredAppContentModule Content { get; set; }

		public MvvmHelpers.ExtraObservableCollection<MediaGroupItemsViewModel> Source
		{
			get { return _source; }
			set
			{
				this.RaiseAndSetIfChanged(ref _source, value);
			}
		}

		private bool _isBusy;
		public bool IsBusy
		{
			get
			{
				return _isBusy;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _isBusy, value);
			}
		}

		/// <summary>
		/// Sets the number of cells per row and also divides the display width for thumbnail size.
		/// For example, a 1080-pixel display gives 540-pixel thumbnails.
		/// </summary>
		int sequence = 2;
		private bool first;
		private IEnumerable<MediaItem> _images;

		public GalleryPageViewModel(AppCore.Interfaces.IAppCoreContext context, AppPagesModule.AppPage page) : base(context)
		{
			_page = page;
			_source = new ExtraObservableCollection<MediaGroupItemsViewModel>();
		}

		public override void Load()
		{
			base.Load();
			// Load re-arms this flag, so returning from the carousel does not parse the payload
			// again.
			first = true;
			Title = _page.Title;
		}

		public override async Task Appearing()
		{
			await base.Appearing();
			if (first == true)
			{
				first = false;

				try
				{
					using (UserDialogs.Instance.Loading())
					{
						try
						{

							JToken itemsToken = _page.Payload["contents"];
							var outerJson = itemsToken.ToString();

							_images = JsonConvert.DeserializeObject<IEnumerable<MediaItem>>(outerJson);

							var list = new List<MediaItemViewModel>();
							foreach (var i in _images) {
								list.Add(new MediaItemViewModel(Content)
								{
									Item = this.CreateThumbKey(i),
									ItemCommand = ReactiveCommand.CreateFromTask(() => OpenImageDetail(i),
										this.WhenAnyValue(x => x.IsBusy).Select(busy => !busy))
								});
							}

							PopulateViewModels(list);

						}
						catch (Exception ex)
						{
							// If parsing the payload fails, the user sees an alert and the page is
							// closed.
							await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorPageCreation"));
							await Navigator.PopAsync(true);
						}
					}
				}
				catch (Exception ex)
				{
				}
			}
		}


		private MediaItem CreateThumbKey(MediaItem media)
		{
			// Falls back to ImageKey when there is no thumbnail key. The MediaItem is changed in
			// place and returned.
			media.ThumbKey = (!string.IsNullOrEmpty(media.ThumbKey) ? media.ThumbKey : media.ImageKey).GetKeyImageResized(Measures.DisplayWidth_Pixel / sequence);
			return media;
		}

		/// <summary>
		/// Splits the cells into consecutive rows of `sequence` items, with any remainder in a
		/// final shorter row. For example, 5 items give rows of 2, 2 and 1. An empty list adds no
		/// rows.
		/// </summary>
		private void PopulateViewModels(List<MediaItemViewModel> items)
		{
			var list = items.ToList();
			var flag = true;
			var count = list.Count();

			var index = 0;
			while(flag)
			{
				if (count >= sequence)
				{
					var r = list.Skip(index).Take(sequence);
					this.Source.Add(new MediaGroupItemsViewModel()
					{
						Items = r.ToArray(),
						ImagesNo = r.Count()
					});
					index += sequence;
					count -= sequence;
				}
				else
				{
					if (count > 0)
					{
						var rest = list.Skip(index).Take(count);
						this.Source.Add(new MediaGroupItemsViewModel()
						{
							Items = rest.ToArray(),
							ImagesNo = rest.Count()
						});
					}
					flag = false;
				}
			}
		}
	
		private async Task OpenImageDetail(MediaItem i)
		{
			if (!IsBusy)
			{
				try
				{
					IsBusy = true;
					if (!string.IsNullOrEmpty(i.Link))
					{
						await Pages.NavigatePage(i.Link, this.Navigator, null, null);
					}
					else
					{
						// The tapped item's index in _images becomes the carousel's starting
						// position.
						var position = _images.ToList().IndexOf(i);

						await Navigator.PushAsync(Build.ViewModel(() =>
						{
							var viewModel = new GalleryCarouselPageViewModel(Context,_images,position);
							return viewModel;
						}));
					}

					// In order to onAppearing to end
					await Task.Delay(200);
				}
				finally
				{
					// Clearing the flag in finally re-enables the cells even if navigation throws.
					IsBusy = false;
				}
			}
		}

	}	
}
