/*
 * Shows or hides a gradient image from the bound model's alignment and overlay flag;
 * binding-context changes raise a notification so the observed pair is re-read and mapped to
 * rotation and visibility.
 */
using System;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using EventsApp.Core;

namespace EventsApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CellMultiButton : ContentView
	{
		public CellMultiButton ()
		{
			InitializeComponent ();

            // With the overlay off, the pair collapses to "None", which hides the gradient.
            this.WhenAnyValue(v => v.MultiButtonModel.VAlignment, v => v.MultiButtonModel.ShowOverlay, (va, show) => show ? va : "None")
                .Subscribe(HandleGradientImage);
        }

        void HandleGradientImage(string alignment)
        {
			switch (alignment)
			{
				case "Start":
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

        public MultiButtonModel MultiButtonModel => BindingContext as MultiButtonModel;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // MultiButtonModel is computed from BindingContext, so without this notification the
            // observation would miss a new model.
            OnPropertyChanged(nameof(MultiButtonModel));
        }
    }
}
