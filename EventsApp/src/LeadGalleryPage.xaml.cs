/*
 * Code-behind for a gallery page that shows a list, places a radial menu by screen size and passes
 * photo-taking and gallery taps to its view model. Each tap action has its own flag, so a repeat
 * tap is ignored while the first call is awaited. Leaving the page clears the in-memory image
 * cache.
 */
using Syncfusion.SfRadialMenu.XForms;

using System;

using EventsApp.Core;

using FFImageLoading;

using Nostromo;

using Xamarin.Forms;

namespace EventsApp
{
    [ViewFor(typeof(LeadGalleryPageViewModel))]
    public partial class LeadGalleryPage : ViewPage
    {
        #region Private Variables

        private bool isTakePhotoTapped;

        private bool isTakeGalleryTapped;
        #endregion

        #region Constructor
        public LeadGalleryPage() : base()
        {
            InitializeComponent();
            list.ItemTemplate = new GalleryListDataTemplate();

            // Both offsets push the menu from the centre toward a lower corner: with width 400 and
            // radius 30, X = 200 - 30 - 20 = 150.
            var centerbtnRadiusScrDistance = (Measures.DisplayWidth_Dpi / 2) - radial_Menu.CenterButtonRadius - 20;
            var distanceFromScreen = (Measures.DisplayHeight_Dpi / 2) - (radial_Menu.CenterButtonRadius * 2) - 25;

            radial_Menu.TranslationX = centerbtnRadiusScrDistance;
            radial_Menu.TranslationY = distanceFromScreen;
        }

        #endregion

        #region  Overridden Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override async void OnDisappearing()
        {

            this.InvalidateMeasure();
            base.OnDisappearing();
            // Only the memory cache is cleared, and it happens after the base disappearing logic
            // has run.
            await ImageService.Instance.InvalidateCacheAsync(FFImageLoading.Cache.CacheType.Memory);

        }

        #endregion

        #region Event Handlers

        private async void TakePhotoGesture_Tapped(object sender, EventArgs e)
        {
            // The flag goes back to false only once the awaited view model call returns.
            if (!isTakePhotoTapped)
            {
                isTakePhotoTapped = true;

                await (ViewModel as LeadGalleryPageViewModel).TakePhoto();

                isTakePhotoTapped = false;
            }
        }

        private async void TakePhotoGalleryGesture_Tapped(object sender, EventArgs e)
        {
            if (!isTakeGalleryTapped)
            {
                isTakeGalleryTapped = true;

                await (ViewModel as LeadGalleryPageViewModel).TakePhotoGallery();

                isTakeGalleryTapped = false;
            }
        }
        #endregion

    }
}
