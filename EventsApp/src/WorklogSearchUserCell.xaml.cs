/*
 * Forwards taps on a list cell to its bound cell view model, where ViewModel is a typed view of
 * BindingContext; a cell tap runs CellTapCommand and an icon tap runs IconCellTapCommand with
 * DataSupport as text.
 */
using System;
using EventsApp.Core;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorklogSearchUserCell : ViewCell
    {
        public WorklogSearchUserCell()
        {
            InitializeComponent();
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            try
            {
                ViewModel?.CellTapCommand?.Execute(new System.Reactive.Unit());
            }
            catch (Exception)
            { }
        }

        private void IconTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            try
            {
                // If DataSupport is null, the command receives null, because the null-conditional
                // ToString call yields null.
                ViewModel?.IconCellTapCommand?.Execute(ViewModel?.DataSupport?.ToString());
            }
            catch (Exception)
            { }
        }

        public NewWorkLogItemViewModel.Cell ViewModel
        {
            get { return BindingContext as NewWorkLogItemViewModel.Cell; }
            set { BindingContext = value; }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Raises a change for ViewModel so bindings on it refresh when BindingContext is
            // replaced.
            OnPropertyChanged(nameof(ViewModel));
        }
    }
}
