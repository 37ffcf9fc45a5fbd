/*
 * A list cell view whose layout is compiled from XAML and loaded on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyAnswerCellView : BaseViewCell
    {
        public SurveyAnswerCellView()
        {
            InitializeComponent();
        }
    }
}
