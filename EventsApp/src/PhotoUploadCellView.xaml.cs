/*
 * Code-behind for a BaseViewCell subclass whose XAML layout is compiled at build time and loaded
 * on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoUploadCellView : BaseViewCell
    {
        public PhotoUploadCellView()
            {
                InitializeComponent();
            }
    }
}
