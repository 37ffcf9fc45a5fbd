/*
 * Lays items out in pages as wide as the viewport, each page split into a fixed number of equal
 * cells, with a partial last page padded to a full one. Content size, item rectangles and the
 * areas to keep populated are all derived from the viewport size and the cells-per-page count.
 */
using System;
using Xamarin.Forms;

namespace EventsApp
{
    public class MultiButtonCollectionViewLayout : ICollectionViewLayoutHandler
    {
        int margin = 0;
        int numForPage = 1;

        public MultiButtonCollectionViewLayout(int cellForPage){
            numForPage = cellForPage;
        }
        /// <summary>
        /// Example: 7 items at 3 per page give leftovers 1 and newCount 9, so the content is three
        /// viewport widths wide; 6 items give newCount 6 and two widths. HeightRequest is used only
        /// when it is positive and finite; otherwise the measured height is used.
        /// </summary>
        public Size GetContentSize(HorizontalCollectionView collectionView, int count, Size forSize)
        {
            var fSize = forSize;
            int leftovers = count % numForPage;
            if (leftovers == 0) leftovers = numForPage;
            int newCount = count + (numForPage - leftovers);
            double sizeH = fSize.Height;
            if (collectionView.HeightRequest > 0 && collectionView.HeightRequest < double.MaxValue)
            {
                sizeH = collectionView.HeightRequest;
            }

            return new Size(fSize.Width * (newCount / numForPage), sizeH);
        }

        /// <summary>
        /// Pads count the same way as GetContentSize, to at least one page, so the page width is
        /// the content width divided by the number of pages. Example: width 900, 7 items, 3 per
        /// page gives 9 slots and 3 pages, so cells are 100 wide and index 4 sits at x 400.
        /// </summary>
        public Rectangle GetItemRect(HorizontalCollectionView collectionView, int index, int count, object item, Size contentSize)
        {
            if (count < numForPage) count = numForPage;
            if (count % numForPage != 0) count += numForPage - count % numForPage;

            var actualSize = new Size(contentSize.Width / (count / (double)numForPage), contentSize.Height);

            if (numForPage <= 1)
            {
                var w = (actualSize.Width) / numForPage;

                return new Rectangle(
                  index * w,//x
                  0,//y
                  w,//widht
                  actualSize.Height//height
                );
            }
            else
            {
                var w = (actualSize.Width) / numForPage - margin * 2;
                var h = actualSize.Height - margin * 2;
                double nx = index * w + margin * index * 2 + margin;

                return new Rectangle(
                  nx,//x
                  margin,//y
                  w,//widht
                  h//height
                );
            }
        }

        public void LayoutCalculationBegins(HorizontalCollectionView collectionView)
        {

        }

        public void LayoutCalculationEnds(HorizontalCollectionView collectionView)
        {

        }

        /// <summary>
        /// Keeps populated three viewport widths starting one width before the offset, clamped at
        /// 0, plus the first page. Example: a viewport 300 wide at offset 600 covers 300 to 1200.
        /// </summary>
        public Rectangle[] GetPersistentViewport(HorizontalCollectionView collectionView, Rectangle forViewport)
        {
            var offsetRect = new Rectangle(Point.Zero, forViewport.Size);
            var cacheRect = forViewport;
            cacheRect.Width = cacheRect.Width * 3;
            cacheRect.X = Math.Max(forViewport.X - forViewport.Width, 0);

            return new Rectangle[] { cacheRect, offsetRect };
        }
    }
}
