/*
 * Info page that clears the global developer-mode flag when built, then turns it on once the click
 * handler has run seven times.
 */
using System;
using EventsApp.Core;
using EventsApp.Core.ViewModels;

using Nostromo;
using Nostromo.Controls;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp.Views
{
    [ViewFor(typeof(InfoAppViewModel))]
    public partial class InfoAppPage : ViewPage
    {
        int clicked;

        public InfoAppPage()
        {
            InitializeComponent();

            Globals.DeveloperMode = false; ;

        }

        void ClickGestureRecognizer_Clicked(object sender, EventArgs e)
        {

            clicked++;

            // The counter only grows, so clicks one to six keep the label hidden, and from the
            // seventh click on it stays visible.
            codebaseLabel.IsVisible = clicked >= 7;

            Globals.DeveloperMode = codebaseLabel.IsVisible;

        }

        protected override void SetNavbarIcons()
        {

        }
    }
}
