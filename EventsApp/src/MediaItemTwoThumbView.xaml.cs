using System;
using System.Linq;
using EventsApp.Core;

namespace EventsApp
{
	public partial class MediaItemTwoThumbView : Xamarin.Forms.ViewCell
	{
		public MediaItemTwoThumbView()
		{
			InitializeComponent();
		}

		private MediaItemViewModel[] oldItems;

		protected override void OnBindingContextChanged()
		{
			var item = BindingContext as MediaGroupItemsViewModel;
			if (oldItems != null)
			{
				// Exactly the same items means nothing left this row, so the counts stay; a reused
				// row rebinding would otherwise drop and re-add them.
				if (item != null && oldItems.Length == item.Items.Length && oldItems.All(i => item.Items.Contains(i)))
				{
					return;
				}
				foreach (var i in oldItems)
				{
					// Visiting counts rows currently showing the item; zero means none.
					i.Visiting--;
					if (i.Visiting == 0)
					{
						Console.WriteLine("unvisited");
					}
				}
				oldItems = null;
			}
			if (item != null)
			{
				foreach (var i in item.Items)
				{
					i.Visiting++;
					if (i.Visiting == 1)
					{
						Console.WriteLine("visited");
					}
				}
				oldItems = item.Items;
			}
			base.OnBindingContextChanged();
		}
	}
}
