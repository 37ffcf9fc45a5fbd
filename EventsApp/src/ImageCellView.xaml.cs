/*
 * Code-behind for a cell with a cached background image; when its view model is an
 * ImageCellViewModel with a positive CellHeight, the image is sized to that height.
 */
using EventsApp.Core;
using FFImageLoading.Forms;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class ImageCellView : BaseViewCell
    {
        public ImageCellView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (this.ViewModel is ImageCellViewModel instance)
            {
                // A null or non-positive height keeps the HeightRequest set in XAML; for example,
                // 0 is skipped and 120 sets the request to 120.
                if (instance?.CellHeight is float cellHeight && cellHeight > 0)
                {
                    backgroundImage.HeightRequest = cellHeight;
                }
            }
        }

        public CachedImage BackgroundImage
        {
            get { return backgroundImage; }
            set { backgroundImage = value; }
        }
    }
}
