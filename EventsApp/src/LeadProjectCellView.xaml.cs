/*
 * A Xamarin.Forms list cell whose layout comes from XAML, registered by attribute for the lead
 * project cell view model.
 */
namespace EventsApp
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [Nostromo.ViewForAttribute(typeof(EventsApp.Core.LeadProjectListCellViewModel))]
    public partial class LeadProjectCellView : global::Xamarin.Forms.ViewCell
    {
        public LeadProjectCellView()
        {
            // Builds the cell's content from its XAML; without this call the cell stays empty.
            this.InitializeComponent();
        }
    }
}
