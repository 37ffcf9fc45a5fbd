/*
 * Holds the shared state of one survey question cell: the question model, an optional reason text,
 * its answer options and an editing flag, all but the flag raising change notifications for
 * binding. Subclasses override GetGivenAnswers to turn the current selection into a SurveyAnswer
 * and SetGivenAnswers to restore a selection.
 */
using System.Runtime.CompilerServices;
using Acr.UserDialogs;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using static AppCore.Utils;
using EventsApp.Core.Survey;
using MvvmHelpers;
using Nostromo.Annotations;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using Plugin.Media;
using ReactiveUI;
using Xamarin.Forms;

namespace EventsApp.Core
{
    public class BaseQuestionViewModel : BaseCellViewModel
    {
        private bool isReasonRequired;
        private string reason;
        private AppSurveyQuestionModel question;
        /// <summary>
        /// Plain property with no change notification; the yes/no subclass reads it to decide
        /// whether a tap changes the selection.
        /// </summary>
        public bool EditingEnabled { get; set; }

        public bool IsReasonRequired
        {
            get { return isReasonRequired; }
            set { this.RaiseAndSetIfChanged(ref isReasonRequired, value); }
        }

        public string Reason
        {
            get { return reason; }
            set { this.RaiseAndSetIfChanged(ref reason, value); }
        }

        public AppSurveyQuestionModel Question
        {
            get { return question; }
            set 
            { 
                this.RaiseAndSetIfChanged(ref question, value); 
                // Raised on every assignment, even when the same question is set again, so
                // bindings re-read IsReasonRequired.
                this.RaisePropertyChanged("IsReasonRequired");
            }
        }

        private ExtraObservableCollection<SurveyAnswerViewModel> _answers = new ExtraObservableCollection<SurveyAnswerViewModel>();
        public ExtraObservableCollection<SurveyAnswerViewModel> Answers
        {
            get { return _answers; }
            set { this.RaiseAndSetIfChanged(ref _answers, value); }
        }

        internal virtual SurveyAnswer GetGivenAnswers()
        {
            // Base default is no answer, so callers get null unless a subclass overrides this.
            return null;
        }

        internal virtual void SetGivenAnswers()
        {
        }
    }
}
