using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// Cell of a CheckFieldViewModel (found by its name): a check box and its title; the box
    /// and a tap on the row both toggle IsSelected.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckFieldCellView : BaseViewCell
    {
        public CheckFieldCellView()
        {
            InitializeComponent();
        }
    }
}
