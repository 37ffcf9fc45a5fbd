/*
 * Page view model with no behaviour of its own: its lifecycle hooks finish at once, Load does
 * nothing, and setting Title raises no PropertyChanged.
 */
using System.Threading.Tasks;
using Nostromo.Interfaces;

namespace EventsApp.Core
{
    public class UnhandledViewModel : IPageViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        public UnhandledViewModel()
        { }
        public IPageNavigator Navigator { get; set; }
        public string Title { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns an already-completed task, so a caller awaiting this hook continues without
        /// waiting.
        /// </summary>
        public Task Appearing()
        {
            return Task.CompletedTask;
        }

        public Task Disappearing()
        {
            return Task.CompletedTask;
        }

        public void Load()
        {
        }
    }
}
