/*
 * Code-behind for a cell that ViewFor maps to ImageAutoSizeCellViewModel; it builds its XAML
 * layout and leaves binding-context handling to the base cell.
 */
using Nostromo;
using EventsApp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [ViewFor(typeof(ImageAutoSizeCellViewModel))]
    public partial class ImageAutoSizeCellView : BaseViewCell
    {
        public ImageAutoSizeCellView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }
    }
}
