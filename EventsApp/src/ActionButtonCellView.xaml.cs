/*
 * Cell view whose button runs its cell view model's item command, rewired each time the binding
 * context changes.
 */
using EventsApp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class ActionButtonCellView : BaseViewCell
    {
        public ActionButtonCellView()
        {
            InitializeComponent();
        }
        
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Any other view model type, or none, leaves the button with a null command.
            btn.Command = (ViewModel as BaseCellViewModel)?.ItemCommand;
        }

    }
}
