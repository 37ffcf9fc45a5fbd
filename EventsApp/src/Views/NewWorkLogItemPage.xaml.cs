/*
 * Page for a new work log item that puts save and exit buttons in the navigation bar and keeps
 * each button's command tied to the current view model. The constructor builds both buttons and
 * binds them, and the override adds them to the toolbar.
 */
using EventsApp.Core;
using EventsApp.Helpers;
using EventsApp.Resources;
using EventsApp.Views.WorkLog;
using Nostromo;
using ReactiveUI;
using ReactiveUI.XamForms;
using PeldeTia;
using System.Linq;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    [ViewFor(typeof(NewWorkLogItemViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewWorkLogItemPage : ViewPage
    {
        public ToolbarItem SaveToolbarItem { get; }
        public ToolbarItem ExitToolbarItem { get; }

        public NewWorkLogItemPage()
        {
            InitializeComponent();

            // Both icons are drawn at size 25 in the secondary theme color.
            SaveToolbarItem = new ToolbarItem
            {
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-save}}", 25, colorHelper.GetColor(Core.Interfaces.ColorTheme.SecondaryColor))
            };
            ExitToolbarItem = new ToolbarItem
            {
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-times}}", 25, colorHelper.GetColor(Core.Interfaces.ColorTheme.SecondaryColor))
            };

            // OfType skips a null view model, and Switch drops the previous view model's stream,
            // so the button follows only the current view model's SaveItemCommand, including later
            // reassignments of it.
            this.WhenAnyValue(x => x.ViewModel)
                .OfType<NewWorkLogItemViewModel>()
                .Select(vm => vm.WhenAnyValue(x => x.SaveItemCommand))
                .Switch()
                .BindTo(this, x => x.SaveToolbarItem.Command);

            this.WhenAnyValue(x => x.ViewModel)
                .OfType<NewWorkLogItemViewModel>()
                .Select(vm => vm.WhenAnyValue(x => x.ExitWithoutSaving))
                .Switch()
                .BindTo(this, x => x.ExitToolbarItem.Command);
        }

        protected override void SetNavbarIcons()
        {
            // Relies on the constructor having created both items; adding save first puts it
            // before exit in the toolbar.
            ToolbarItems.Add(SaveToolbarItem);
            ToolbarItems.Add(ExitToolbarItem);
        }

        /// <summary>
        /// Clearing the selection after each tap keeps no row highlighted.
        /// </summary>
        private void WorkLogListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            (sender as ListView).SelectedItem = null;
        }
    }
}
