using EventsApp.Core;

namespace EventsApp {
    
    
    /// <summary>
    ///     This class renders a cell containing an image.
    /// </summary>
    public partial class ImageContentCellView : BaseViewCell {

        public ImageContentCellView() {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged() {

            base.OnBindingContextChanged();

            var pViewModel = this.ViewModel as ImageContentCellViewModel;

            // Null when ViewModel is not an ImageContentCellViewModel, so the height check below
            // is skipped.
            var cellHeight = pViewModel?.CellHeight;

            //Set height of cell if one is provided
            if (cellHeight != null && cellHeight > 0)
            {

                // Null, zero or negative heights leave the image's HeightRequest unchanged.
                this.backgroundImage.HeightRequest = (double)cellHeight;

            }

        }
    }
}
