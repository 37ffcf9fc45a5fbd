/*
 * Code-behind for a list cell holding an editor; its text-change handler cuts any entry longer
 * than MAX_CHAR (1000) characters back to the first 1000.
 */
using Syncfusion.SfListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeadEventTextBoxCellView : BaseViewCell
    {
        private const int MAX_CHAR = 1000;

        public LeadEventTextBoxCellView()
        {
            InitializeComponent();
        }
        void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(e.NewTextValue != null && e.NewTextValue.Length > MAX_CHAR)
            {
                // Setting Text raises TextChanged again, but the trimmed value passes the length
                // check, so this does not loop.
                editor.Text = e.NewTextValue.Substring(0, MAX_CHAR);
            }
        }
    }
}
