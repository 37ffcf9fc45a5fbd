/*
 * Holds one selectable survey answer, with Title and IsSelected raising change notifications for
 * binding.
 */
using ReactiveUI;
using System.Windows.Input;

namespace EventsApp.Core
{
    public class SurveyAnswerViewModel : ReactiveObject
    {
        public string Id { get; set; }

        private string _title;
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        /// <summary>
        /// Assigned by whoever creates the answer; nothing in this class sets or runs it.
        /// </summary>
        public ICommand AnswerSelected { get; set; }
    }
}
