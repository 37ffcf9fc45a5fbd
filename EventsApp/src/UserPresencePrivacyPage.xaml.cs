/*
 * Page for the presence privacy view model, adding one toolbar button that runs the view model's
 * Close.
 */
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using Nostromo;
using PeldeTia;
using PeldeTia.Interfaces;
using Xamarin.Forms;

namespace EventsApp
{
    [ViewFor( typeof( UserPresencePrivacyViewModel ) )]
    public partial class UserPresencePrivacyPage : ViewPage
    {
        public UserPresencePrivacyPage()
        {
            InitializeComponent();
            
            // Added after InitializeComponent, so the button is appended to any toolbar items the
            // markup declares; its icon is drawn at size 25 in the theme's secondary color.
            ToolbarItems.Add( new ToolbarItem
            {
                IconImageSource = Utils.GetImageSource( "{{fal-times}}", 25, colorHelper.GetColor( ColorTheme.SecondaryColor ) ),
                Command = ReactiveUI.ReactiveCommand.Create( async () => 
                    await ( ViewModel as UserPresencePrivacyViewModel ).Close() )
            } );
        }
    }
}
