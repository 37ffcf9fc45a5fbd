/*
 * Base contract for form items: a settable Title plus change notification through
 * INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace EventsApp.Core
{
    public interface IFormItemViewModel : INotifyPropertyChanged
    {
        string Title { get; set; }
    }
}
