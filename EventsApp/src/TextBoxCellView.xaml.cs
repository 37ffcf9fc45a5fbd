/*
 * Code-behind for a BaseViewCell whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextBoxCellView : BaseViewCell
    {
        public TextBoxCellView()
        {
            // Creates the controls declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}
