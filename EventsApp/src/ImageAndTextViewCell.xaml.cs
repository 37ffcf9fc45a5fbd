/*
 * Code-behind for a cell that shows an image with text, a gradient overlay placed by the view
 * model's vertical alignment, and an image height taken from the view model. The constructor
 * watches alignment and overlay changes. OnBindingContextChanged announces the new view model so
 * those watchers re-read it.
 */
namespace EventsApp {
    using System;
    using System.Linq.Expressions;
    using System.Reactive.Linq;
    using ReactiveUI;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using EventsApp.Core;
    using PeldeTia;

    public partial class ImageAndTextViewCell : BaseViewCell {

        public ImageAndTextViewModel ImageAndTextVM => ViewModel as ImageAndTextViewModel;

        public ImageAndTextViewCell() {
            InitializeComponent();
           
            Observable.CombineLatest(
                this.WhenAnyValue(v => v.ImageAndTextVM.VAlignment),
                this.WhenAnyValue(v => v.ImageAndTextVM.ShowOverlay),
                (va, show) => show ? va : "None")
            .Subscribe(HandleGradientImage);
        }

        private void HandleGradientImage(string alignment)
        {
            switch (alignment)
            {
                case "Start":
                    // Start flips the gradient relative to End's zero rotation.
                    gradient.Rotation = 180;
                    gradient.IsVisible = true;
                    break;

                case "End":
                    gradient.Rotation = 0;
                    gradient.IsVisible = true;
                    break;

                default:
                    gradient.IsVisible = false;
                    break;
            }
        }

        protected override void OnBindingContextChanged()
        {
           
            base.OnBindingContextChanged();
            // Raised after the base call so the new binding context is already in place.
            OnPropertyChanged("ImageAndTextVM");

            if (ImageAndTextVM != null)
            {
                float height = ImageAndTextVM.CellHeight;
                // A zero or negative height leaves the image's current HeightRequest unchanged.
                if (height > 0)
                {
                    image.HeightRequest = height;
                }
            }
        }
    }
}
