using System;
using EventsApp.Core;
using Nostromo.Interfaces;
using Xamarin.Forms;

namespace Nostromo
{
    public static class Build
    {
        /// <summary>
        /// Creates view instances; chosen by the setup (UseGenericPlatformViewActivator).
        /// </summary>
        internal static Func<Type, object> ViewActivator { get; set; }

        /// <summary>
        /// Creates the view model and loads it once.
        /// </summary>
        public static T ViewModel<T>(Func<T> create) where T : IPageViewModel
        {
            var viewModel = create();
            viewModel.Load();
            return viewModel;
        }

        /// <summary>
        /// Creates the view registered for the view model's type and binds it to the view model.
        /// </summary>
        public static T View<T>(IPageViewModel viewModel) where T : BindableObject
        {
            var view = (T)ViewActivator(ViewFactory.Instance.GetViewTypeForModel(viewModel));
            view.BindingContext = viewModel;
            return view;
        }
    }
}
