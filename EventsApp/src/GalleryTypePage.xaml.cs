/*
 * Gallery page marked as the view for GalleryPageViewModel; it loads its compiled XAML, gives the
 * list a gallery item template, and empties FFImageLoading's image caches whenever the page
 * disappears.
 */
using EventsApp.Core;
using EventsApp.Infrastructure;
using FFImageLoading;
using FFImageLoading.Cache;
using Nostromo;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.TizenSpecific;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [ViewFor(typeof(GalleryPageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GalleryTypePage : ViewPage
    {
        public GalleryTypePage()
        {
            InitializeComponent();
            // The list field exists only after InitializeComponent has loaded the XAML, so the
            // template must be set after that call.
            list.ItemTemplate = new GalleryListDataTemplate();
        }

        protected async override void OnDisappearing()
        {
            base.OnDisappearing();
            // CacheType.All covers both memory and disk caches, so gallery images are loaded again
            // when the page is shown next.
            await ImageService.Instance.InvalidateCacheAsync(CacheType.All);
        }

    }
}
