/*
 * Page tied by attribute to AnnouncementDetailViewModel, with no logic of its own.
 */
namespace EventsApp.Views {
    [Nostromo.ViewForAttribute(typeof(EventsApp.Core.ViewModels.AnnouncementDetailViewModel))]
    public partial class AnnouncementDetailPage : ViewPage {
        public AnnouncementDetailPage() {
            // Builds the controls declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}
