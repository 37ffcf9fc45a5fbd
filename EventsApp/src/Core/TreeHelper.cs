using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace EventsApp.Core
{
    /// <summary>
    /// Form trees: items and containers (sections, photo groups) that hold items.
    /// </summary>
    public static class TreeHelper
    {
        /// <summary>
        /// Flattens items in order: a container contributes its ListViewModel (itself and, when
        /// open, its children), any other item itself.
        /// </summary>
        public static IEnumerable<IFormItemViewModel> OnRevaluateList(IEnumerable<IFormItemViewModel> items)
        {
            var list = new List<IFormItemViewModel>();
            foreach (var item in items ?? new IFormItemViewModel[0])
            {
                if (item is IFormItemContainerViewModel container)
                    list.AddRange(container.ListViewModel);
                else
                    list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Calls onChange whenever a child container's LastChange moves (containers pass changes
        /// of their own subtree up the same way). Disposing stops it.
        /// </summary>
        public static CompositeDisposable ObserveTreeChange(IEnumerable<IFormItemViewModel> children, Action onChange)
        {
            var token = new CompositeDisposable();
            foreach (var container in children)
            {
                if (!(container is IFormItemContainerViewModel))
                    continue;

                token.Add(Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                        h => container.PropertyChanged += h, h => container.PropertyChanged -= h)
                    .Where(e => e.EventArgs.PropertyName == nameof(IFormItemContainerViewModel.LastChange))
                    .Subscribe(_ => onChange()));
            }
            return token;
        }
    }
}
