/*
 * A list cell built on BaseViewCell from compiled XAML; its code creates the markup's views and
 * passes binding-context changes on to the base class.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TwoActionButtonCellView : BaseViewCell
    {

        #region Contructor
        public TwoActionButtonCellView()
        {
            // Builds the views declared in the XAML.
            InitializeComponent();
        }
        #endregion

        #region Methods

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        #endregion
    }
}
