/*
 * Lays items out as one continuous strip of equal cells, each as wide as the viewport divided by
 * the cells-per-page count, with no padding to whole pages.
 */
using System;
using Xamarin.Forms;

namespace EventsApp
{
    public class NotPagedMultiButtonCollectionViewLayout : ICollectionViewLayoutHandler
    {
        int margin = 0;
        int numForPage = 1;

        public NotPagedMultiButtonCollectionViewLayout(int cellForPage){
            numForPage = cellForPage;
        }
        /// <summary>
        /// Example: width 300, 3 per page and 7 items give a content width of 700. HeightRequest is
        /// used only when it is positive and finite.
        /// </summary>
        public Size GetContentSize(HorizontalCollectionView collectionView, int count, Size forSize)
        {
            var fSize = forSize;
            double sizeH = fSize.Height;
            if (collectionView.HeightRequest > 0 && collectionView.HeightRequest < double.MaxValue)
            {
                sizeH = collectionView.HeightRequest;
            }

            return new Size(fSize.Width / numForPage * count, sizeH);
        }

        /// <summary>
        /// Dividing the content width by the item count gives back the per-cell width from
        /// GetContentSize, 100 in the example above.
        /// </summary>
        public Rectangle GetItemRect(HorizontalCollectionView collectionView, int index, int count, object item, Size contentSize)
        {
            var w = contentSize.Width / (count) - margin * 2;
            var h = contentSize.Height - margin * 2;
            double nx = index * w + margin * index * 2 + margin;

            return new Rectangle(
              nx,//x
              margin,//y
              w,//widht
              h//height
            );
        }

        public void LayoutCalculationBegins(HorizontalCollectionView collectionView)
        {

        }

        public void LayoutCalculationEnds(HorizontalCollectionView collectionView)
        {

        }

        /// <summary>
        /// Keeps populated three viewport widths starting one width before the offset, clamped at
        /// 0.
        /// </summary>
        public Rectangle[] GetPersistentViewport(HorizontalCollectionView collectionView, Rectangle forViewport)
        {
            var cacheRect = forViewport;
            cacheRect.Width = cacheRect.Width * 3;
            cacheRect.X = Math.Max(forViewport.X - forViewport.Width, 0);

            return new Rectangle[] { cacheRect };
        }
    }
}
