using System.Collections.Generic;
using System.Linq;
using MvvmHelpers;
using ReactiveUI;

namespace EventsApp.Core
{
    /// <summary>
    /// A "singola" or "multipla" survey question: a tap toggles an option; with one answer allowed
    /// a new pick replaces the old one, otherwise picks beyond MaxAnswersAllowed are ignored. The
    /// answer is the option id ("singola") or the list of ids ("multipla").
    /// </summary>
    public class QuestionMultipleCellViewModel : BaseQuestionViewModel
    {
        public int MaxAnswersAllowed { get; set; } = 1;

        public QuestionMultipleCellViewModel(List<Answer> answers)
        {
            Answers = new ExtraObservableCollection<SurveyAnswerViewModel>((answers ?? new List<Answer>()).Select(a =>
            {
                var vm = new SurveyAnswerViewModel { Id = a.Id, Title = a.Title, IsSelected = a.IsSelected };
                vm.AnswerSelected = ReactiveCommand.Create(() => AnswerSelected(vm));
                return vm;
            }));
        }

        private void AnswerSelected(SurveyAnswerViewModel item)
        {
            if (!EditingEnabled)
                return;

            if (item.IsSelected)
            {
                item.IsSelected = false;
                return;
            }

            if (MaxAnswersAllowed <= 1)
            {
                foreach (var a in Answers)
                    a.IsSelected = false;
            }
            else if (Answers.Count(a => a.IsSelected) >= MaxAnswersAllowed)
            {
                return;
            }

            item.IsSelected = true;
        }

        internal override SurveyAnswer GetGivenAnswers()
        {
            var ids = Answers.Where(a => a.IsSelected).Select(a => a.Id).ToList();
            var reasonOnly = Question.IsReasonRequested && !string.IsNullOrWhiteSpace(Reason);
            if (ids.Count == 0 && !reasonOnly)
                return null;

            object answer = Question.TypeQuestion == "singola" ? (object)(ids.FirstOrDefault() ?? string.Empty) : ids;
            return new SurveyAnswer { Answer = answer, TypeQuestion = Question.TypeQuestion, Reason = Reason, QuestionId = Question.CorrelationId };
        }

        /// <summary>
        /// An answer given in this session (an id or a list of ids) selects its options; stored
        /// answers already came in as the options' IsSelected.
        /// </summary>
        internal override void SetGivenAnswers()
        {
            var given = Question.UserAnswer is string id ? new[] { id } : Question.UserAnswer as IEnumerable<string>;
            if (given == null)
                return;

            foreach (var a in Answers)
                a.IsSelected = given.Contains(a.Id);
        }
    }
}
