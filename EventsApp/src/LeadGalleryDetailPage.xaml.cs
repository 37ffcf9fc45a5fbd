/*
 * Code-behind for a photo detail page. When the view model enters edit mode, the toolbar gets a
 * save button that calls SavePhoto. Tapping the image toggles zoom and pan, fades the entry out or
 * in, and changes the image's row span. Taps within 500 ms of the last accepted toggle are
 * ignored.
 */
using Nostromo;
using Xamarin.Forms.Xaml;
using EventsApp.Core;
using System;
using ReactiveUI;
using System.Reactive.Linq;
using Xamarin.Forms;
using AppCore.Interfaces;
using AppCore;
using Xamarin.Essentials;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Extensions;
using CarouselView.FormsPlugin.Abstractions;
using EventsApp.Helpers;
using PeldeTia;
using System.IO;

using Utils = PeldeTia.Utils;
namespace EventsApp
{
    [ViewForAttribute(typeof(LeadGalleryDetailPageViewModel))]


    public partial class LeadGalleryDetailPage : ViewPage
    {
        LeadGalleryDetailPageViewModel PageViewModel
        {
            get => ViewModel as LeadGalleryDetailPageViewModel;
            set => ViewModel = value;
        }

        /// <summary>
        /// Starts false, so the first accepted tap turns the image controls on.
        /// </summary>
        bool enableImageControls;

        public LeadGalleryDetailPage()
        {
            InitializeComponent();
            enableImageControls = false;
        }

        /// <summary>
        /// Time of the last accepted toggle. Its default is DateTime.MinValue, so the first tap
        /// always passes the 500 ms check.
        /// </summary>
        DateTime tsTap;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            this.WhenAnyValue(vm => vm.PageViewModel.IsEditMode)
                .Subscribe(isEdit =>
                {
                    if (isEdit)
                    {
                        // Clearing first means repeated edit-mode emissions replace the save
                        // button instead of stacking duplicates.
                        ToolbarItems.Clear();
                        ToolbarItems.Add(new ToolbarItem() { IconImageSource = Utils.GetImageSource("{{fal-save}}", 25, colorHelper.GetColor(ColorTheme.SecondaryColor)), Command = ReactiveCommand.Create(async () => await PageViewModel.SavePhoto()) });
                    }
                });
        }

        void ImageView_Tapped(object sender, System.EventArgs e)
        {
            if (DateTime.UtcNow.Subtract(tsTap) > TimeSpan.FromMilliseconds(500))
            {
                enableImageControls = !enableImageControls;
                imageView.EnableZoom = enableImageControls;
                imageView.Panning = enableImageControls;
                imageView.DoubleTapEnabled = enableImageControls;
                imageView.EnablePan = enableImageControls;
                imageView.Margin = new Thickness(0, enableImageControls ? 0 : 10, 0, 0);
                entry.FadeTo(enableImageControls ? 0 : 1, length: 500, easing: Easing.SinIn);
                // While controls are on, the image spans two grid rows. ForceLayout applies the
                // new span immediately.
                Grid.SetRowSpan(imageView, enableImageControls ? 2: 1);
                grid.ForceLayout();
                tsTap = DateTime.UtcNow;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true cancels the default back navigation.
            return true;
        }
    }
}
