/*
 * Keeps a Xamarin.Forms picker in sync with a combo view model. Collection changes rebuild the
 * picker's items, SelectedItem changes move its selection, and user picks write the index back and
 * run the model's command. A flag stops write-back while items are rebuilt.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComboSelectedView : BaseViewCell
    {
        /// <summary>
        /// True only inside PopulatePicker, so index changes caused by clearing and refilling items
        /// are not pushed to the view model.
        /// </summary>
        private bool populatingPicker = false;

        public Core.ComboSelectedViewModel? ComboVM => ViewModel as Core.ComboSelectedViewModel;

        public ComboSelectedView()
        {
            InitializeComponent();

            this.WhenAnyValue(v => v.ComboVM.Collection)
                .Subscribe(a => PopulatePicker(a));

            this.WhenAnyValue(v => v.ComboVM.SelectedItem)
                .Subscribe(a => SelectedIndex(a));
        }

        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!populatingPicker && ComboVM is { })
            {
                ComboVM.SelectedItem = (sender as Picker).SelectedIndex;
                ComboVM.CommandOnSelectedItem?.Execute(null);
            }
        }

        private void SelectedIndex(int index)
        {
            // Ignores out-of-range indices such as -1, and skips unchanged ones so
            // SelectedIndexChanged is not raised again.
            if ((index > -1) && (index < picker.Items.Count) && (index != picker.SelectedIndex))
            {
                picker.SelectedIndex = index;
            }
        }

        protected override void OnBindingContextChanged()
        {
            // The handler is detached while the binding context switches, so selection changes
            // during rebinding are not written back.
            picker.SelectedIndexChanged -= Picker_SelectedIndexChanged;
            base.OnBindingContextChanged();
            OnPropertyChanged(nameof(ComboVM));
            picker.SelectedIndexChanged += Picker_SelectedIndexChanged;
        }

        private void PopulatePicker(IEnumerable<string> items)
        {
            populatingPicker = true;

            picker.Items.Clear();

            if (items is {})
            {
                foreach (var item in items)
                {
                    picker.Items.Add(item);
                }
            }

            var selected = ComboVM?.SelectedItem ?? -1;

            // An index past the refilled items, such as 5 with 3 items, is not applied.
            if (selected < picker.Items.Count)
            {
                picker.SelectedIndex = selected;
            }

            populatingPicker = false;
        }
    }
}
