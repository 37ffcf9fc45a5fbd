/*
 * Builds the toolbar of the survey group page from the bound view model's flags. A cancel item is
 * added whenever the view model is a GroupQuestionsViewModel. The save and close-survey items
 * appear only when ShowToolbarSave is set, and the PDF item only when ShowExportReportIcon is set.
 */
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    /// <summary>
    /// One group of survey questions (shown modally): header image, description, the question
    /// cells, previous/next; the toolbar closes, saves, saves and closes the submission, or shares
    /// its PDF.
    /// </summary>
    [ViewFor(typeof(GroupQuestionsViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupQuestionsPage : ViewPage
    {
        public GroupQuestionsPage()
        {
            InitializeComponent();
        }

        protected override void SetNavbarIcons()
        {
            // Any other binding context leaves the toolbar empty.
            if (!(ViewModel is GroupQuestionsViewModel vm))
                return;

            // The secondary theme colour is read once and used for every icon, each drawn at size
            // 25.
            var color = colorHelper.GetColor(ColorTheme.SecondaryColor);
            // Added whatever the flags, so the page can always be left through CloseWithoutSave.
            ToolbarItems.Add(new ToolbarItem
            {
                Text = vm.Catalog.GetValue("Cancel"),
                IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-times}}", 25, color),
                Command = ReactiveCommand.CreateFromTask(vm.CloseWithoutSave)
            });
            // Both save items share this flag, so they appear or vanish together.
            if (vm.ShowToolbarSave)
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Text = vm.Catalog.GetValue("Save"),
                    IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-save}}", 25, color),
                    Command = ReactiveCommand.CreateFromTask(vm.SaveAndClose)
                });
                ToolbarItems.Add(new ToolbarItem
                {
                    Text = vm.Catalog.GetValue("CloseSurvey"),
                    IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-check}}", 25, color),
                    Command = ReactiveCommand.CreateFromTask(vm.SaveFinishAndClose)
                });
            }
            if (vm.ShowExportReportIcon)
            {
                // Its label is the literal "PDF", not a catalog entry like the other items.
                ToolbarItems.Add(new ToolbarItem
                {
                    Text = "PDF",
                    IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-file-pdf}}", 25, color),
                    Command = ReactiveCommand.CreateFromTask(vm.ShareSurveyReportPdf)
                });
            }
        }
    }
}
