/*
 * Picks a gallery row template from a media group's image count: a count of 2 gets the
 * two-thumbnail cell, and every other count gets the one-thumbnail cell.
 */
using Xamarin.Forms;

namespace EventsApp
{
	public class GalleryListDataTemplate : DataTemplateSelector
	{
		private readonly DataTemplate oneImages;
		private readonly DataTemplate twoImages;

		public GalleryListDataTemplate()
		{
			oneImages = new DataTemplate(typeof(MediaItemOneThumbView));
			twoImages = new DataTemplate(typeof(MediaItemTwoThumbView));
		}

		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			var mediaItem = item as EventsApp.Core.MediaGroupItemsViewModel;
			var imagesNo = mediaItem.ImagesNo;

			switch (imagesNo)
			{
				case 2:
					return twoImages;
				// Counts such as 0 or 3 fall through to the single-thumbnail template.
				default:
				case 1:
					return oneImages;
			}
		}
	}
}
