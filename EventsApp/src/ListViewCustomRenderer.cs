/*
 * ListView subclass with separator padding settings whose selection mode is always set to None.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public class ListViewCustomRenderer : Xamarin.Forms.ListView
    {
        public int SeparatorPaddingV { get; set; }
        /// <summary>
        /// Vertical padding defaults to 0 and horizontal to 40.
        /// </summary>
        public int SeparatorPaddingH { get; set; } = 40;

        /// <summary>
        /// The parameterless constructor uses RetainElement caching; the other takes the strategy
        /// from the caller.
        /// </summary>
        public ListViewCustomRenderer() : base(ListViewCachingStrategy.RetainElement)
        {
            SelectionMode = ListViewSelectionMode.None;
        }

        public ListViewCustomRenderer(ListViewCachingStrategy cachingStrategy) : base(cachingStrategy)
        {
            SelectionMode = ListViewSelectionMode.None;
        }
    }

}
