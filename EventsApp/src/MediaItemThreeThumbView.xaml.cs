/*
 * A list cell view whose code only loads its XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaItemThreeThumbView : ViewCell
    {
        public MediaItemThreeThumbView()
        {
            InitializeComponent();
        }
    }
}
