using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// A person's profile (photo, name and fields are cells of the list); on one's own profile the
    /// save item stores the edited fields.
    /// </summary>
    [ViewFor(typeof(ProfileViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ViewPage
    {
        public ProfilePage()
        {
            InitializeComponent();
        }

        protected override void SetNavbarIcons()
        {
            if (ViewModel is ProfileViewModel vm && vm.IsMyProfile)
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Text = vm.Catalog.GetValue("Save"),
                    IconImageSource = PeldeTia.Utils.GetImageSource("{{fal-save}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor)),
                    Command = vm.SaveDataCommand
                });
            }
        }
    }
}
