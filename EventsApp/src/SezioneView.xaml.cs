/*
 * A list cell that switches its icon text between two settable glyph strings as the bound section
 * view model expands or collapses. The binding-context override publishes the typed view model,
 * which lets the constructor's reactive watch follow it.
 */
using EventsApp.Core;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace EventsApp
{
    public partial class SezioneView : BaseViewCell
    {
        public static string SezioneExpandedImage { get; set; } = "[[fal-times]]";
        public static string SezioneNotExpandedImage { get; set; } = "[[fal-arrow-circle-down]]";

        public SezioneView()
        {
            InitializeComponent();

            this.sezioneIcon.Text = SezioneExpandedImage;

            // DistinctUntilChanged means the icon text is set only when IsExpanded actually flips.
            this.WhenAnyValue(v => v.SezioneVM.IsExpanded)
            .DistinctUntilChanged()
            .Subscribe(obj =>
            {
                this.sezioneIcon.Text = obj ? SezioneExpandedImage : SezioneNotExpandedImage;
            });
        }

        public SezioneViewModel SezioneVM { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Skips a null context and a rebind to the same instance.
            if (SezioneVM != ViewModel as SezioneViewModel &&
                ViewModel != null)
            {
                SezioneVM = ViewModel as SezioneViewModel;
                // Raising this change notice lets WhenAnyValue see the new SezioneVM.
                OnPropertyChanged(nameof(SezioneVM));
            }
        }
    }
}
