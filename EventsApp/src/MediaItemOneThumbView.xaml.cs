/*
 * Keeps each media item's Visiting count in step with the groups bound to a recycled list cell. On
 * a binding change, the cell lowers the counts of the items it tracked, then raises the counts of
 * the new group's items and tracks them. It logs when a count moves between zero and one.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaItemOneThumbView : ViewCell
    {
        /// <summary>
        /// Holds the items whose counts this cell has raised, or null when it holds none.
        /// </summary>
        private EventsApp.Core.MediaItemViewModel[] oldItems = null;
        public MediaItemOneThumbView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            var item = this.BindingContext as EventsApp.Core.MediaGroupItemsViewModel;

            if (oldItems != null)
            {
                // A rebind to a group holding exactly the tracked items keeps its counts, so
                // recycling the cell never counts an item twice.
                if (item != null && oldItems.Length == item.Items.Length && oldItems.All(i => item.Items.Contains(i)))
                {
                    return;
                }
                foreach (var i in oldItems)
                {
                    i.Visiting--;
                    if (i.Visiting == 0) Console.WriteLine("unvisited");
                }
                oldItems = null;
            }

            if (item != null)
            {
                foreach (var i in item.Items)
                {
                    i.Visiting++;
                    if (i.Visiting == 1) Console.WriteLine("visited");
                }
                // Stored so the next rebind undoes exactly these increments.
                oldItems = item.Items;
            }
            base.OnBindingContextChanged();

        }

    }
}
