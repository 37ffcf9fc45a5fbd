/*
 * Contract for a pluggable HorizontalCollectionView layout. It covers content size for a given
 * item count, each item's rectangle, hooks before and after a layout pass, and the viewport
 * rectangles to keep.
 */
using Xamarin.Forms;

namespace EventsApp
{
    public interface ICollectionViewLayoutHandler
    {
        Size GetContentSize(HorizontalCollectionView collectionView, int count, Size forSize);
        Rectangle GetItemRect(HorizontalCollectionView collectionView, int index, int count, object item, Size contentSize);
        void LayoutCalculationBegins(HorizontalCollectionView collectionView);
        void LayoutCalculationEnds(HorizontalCollectionView collectionView);
        Rectangle[] GetPersistentViewport(HorizontalCollectionView collectionView, Rectangle forViewport);
    }
}
