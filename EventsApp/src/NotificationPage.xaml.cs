/*
 * Wires the list's selection and tap events so rows never stay highlighted, and passes each tapped
 * notification to the page's view model.
 */
using Xamarin.Forms;

namespace EventsApp
{	
    [Nostromo.ViewForAttribute(typeof(EventsApp.Core.NotificationPageViewModel))]
    public partial class NotificationPage : ViewPage
	{
        public NotificationPage()
		{
			InitializeComponent();
            list.ItemSelected += OnSelection;
			list.ItemTapped += OnItemTapped;
		}
        
		void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
			// Setting null raises ItemSelected again, which re-enters this handler and just sets
			// null once more.
			list.SelectedItem = null;
        }
        
        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            list.SelectedItem = null;

            if (e.Item != null)
            {
                var item = e.Item as Core.AppNotification;
                (ViewModel as Core.NotificationPageViewModel).OnItemTap(item);
            }

        }
        
		/// <summary>
		/// The empty body keeps the base implementation from running for this page.
		/// </summary>
		protected override void SetNavbarIcons() { }
    }
}
