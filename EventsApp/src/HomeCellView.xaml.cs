/*
 * Cell view whose layout comes from its paired XAML, tagged by an attribute naming the home button
 * cell view model.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace EventsApp
{
    [Nostromo.ViewForAttribute(typeof(EventsApp.Core.HomeButtonCellViewModel))]
    public partial class HomeCellView : BaseViewCell
    {
        public HomeCellView()
        {
            // Builds the XAML-declared controls, so named elements exist only after this call.
            InitializeComponent();
        }
        
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }
    }
}
