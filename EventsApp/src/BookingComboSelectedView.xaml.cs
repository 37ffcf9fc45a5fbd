/*
 * Keeps a Xamarin.Forms Picker in step with a combo view model: the view model's string collection
 * fills the picker's items, and its integer SelectedItem sets the picker's index. When the user
 * picks an entry, the index goes back to the view model and is passed to its command. The
 * populatingPicker flag stops that write-back while the items are rebuilt.
 */
using System;
using System.Collections.Generic;
using EventsApp.Core;
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class BookingComboSelectedView : BaseViewCell
    {
        /// <summary>
        /// True only inside PopulatePicker, so index changes made while rebuilding the items are
        /// not sent back to the view model.
        /// </summary>
        private bool populatingPicker;

        public BookingComboSelectedViewModel? ComboVM => ViewModel as BookingComboSelectedViewModel;

        public BookingComboSelectedView()
        {
            InitializeComponent();

            this.WhenAnyValue(v => v.ComboVM.Collection)
                .Subscribe(obj => PopulatePicker(obj));

            this.WhenAnyValue(v => v.ComboVM.SelectedItem)
                .Subscribe(obj => SelectedIndex(obj));

            picker.SelectedIndexChanged += (sender, e) =>
            {
                if (!populatingPicker && ComboVM != null)
                {
                    ComboVM.SelectedItem = (sender as Picker).SelectedIndex;
                    ComboVM.CommandOnSelectedItem?.Execute(ComboVM.SelectedItem);
                }
            };
        }

        /// <summary>
        /// Values out of range, including -1, leave the picker's current selection as it is.
        /// </summary>
        private void SelectedIndex(int index)
        {
            if (index > -1 && index < picker.Items.Count)
            {
                picker.SelectedIndex = index;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Raising a change for ComboVM makes both WhenAnyValue chains read Collection and
            // SelectedItem again from the new binding context.
            this.OnPropertyChanged(nameof(ComboVM));
        }

        private void PopulatePicker(IEnumerable<string> items)
        {
            populatingPicker = true;

            picker.Items.Clear();

            {
                if (items is not null)
                {
                    foreach (var item in items)
                    {
                        picker.Items.Add(item);
                    }
                }
            }

            // With no view model this gives -1, which clears the selection. For example, with
            // three items an index of 5 fails the check below and is not applied.
            int selectedIndex = ComboVM?.SelectedItem  ?? -1;

            if (selectedIndex < picker.Items.Count)
            {
                picker.SelectedIndex = selectedIndex;
            }

            populatingPicker = false;
        }

        /// <summary>
        /// Focusing the picker lets a tap on the cell open the picker.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            picker.Focus();
        }
    }
}
