namespace EventsApp
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    public partial class LeadProjectCellView : global::Xamarin.Forms.ViewCell
    {
        public LeadProjectCellView()
        {
            // Loads the XAML; LabelFont, LabelFontBold and TextColor resources must already exist.
            this.InitializeComponent();
        }
    }
}
