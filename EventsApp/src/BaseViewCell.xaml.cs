/*
 * Forwards this cell's lifecycle to its binding context: parent set or cleared, appearing and
 * disappearing each call the matching LifeCycleCellViewModel method, and are skipped when the
 * context is another type.
 */
using EventsApp.Core;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    public partial class BaseViewCell : ViewCell
    {
        public BaseViewCell()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Stored only as BindingContext; reads as null when the context isn't a ReactiveObject.
        /// </summary>
        public virtual ReactiveObject ViewModel 
        {
            get => BindingContext as ReactiveObject; 
            set => BindingContext = value; 
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // A null parent means the cell was removed, so it detaches and returns before
            // attaching.
            if (null == Parent)
            {
                (BindingContext as LifeCycleCellViewModel)?.OnDetached();
                return;
            }

            (BindingContext as LifeCycleCellViewModel)?.OnAttached();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            (BindingContext as LifeCycleCellViewModel)?.OnShow();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            (BindingContext as LifeCycleCellViewModel)?.OnHide();
        }
    }
}
