/*
 * Form item view model that holds other form items, exposing a settable Children sequence, a
 * read-only ListViewModel sequence and a LastChange timestamp.
 */
using System;
using System.Collections.Generic;

namespace EventsApp.Core
{
    public interface IFormItemContainerViewModel : IFormItemViewModel
    {
        DateTime LastChange { get; set; }
        IEnumerable<IFormItemViewModel> ListViewModel { get; }

        IEnumerable<IFormItemViewModel> Children { get; set; }
    }
}
