/*
 * BaseViewCell subclass that builds its compiled XAML layout when constructed.
 */
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoView : BaseViewCell
    {
        public PhotoView()
        {
            InitializeComponent();
        }
    }
}
