/*
 * Holds the free-text answer of an open question. It turns non-blank text into a SurveyAnswer
 * carrying the reason, the question id and the type. When the page is built, it restores the text
 * from the question's saved answer.
 */
using System;
using Nostromo.Annotations;
using Nostromo.Interfaces;
using ReactiveUI;
using Acr.UserDialogs;
using static AppCore.Utils;
using AppCore.Interfaces;

namespace EventsApp.Core
{
    public class QuestionOpenCellViewModel : BaseQuestionViewModel
    {
        private string answer;
        public string Answer
        {
            get { return answer; }
            set { this.RaiseAndSetIfChanged(ref answer, value); }
        }

        internal override SurveyAnswer GetGivenAnswers()
        {
            // Whitespace-only text counts as no answer.
            if (!string.IsNullOrWhiteSpace(Answer))
            {
                // The reason is sent only with non-blank text; unlike the yes/no cell, a reason
                // alone produces no answer.
                return new SurveyAnswer
                {
                    Answer = Answer,
                    Reason = Reason,
                    QuestionId = Question.CorrelationId,
                    TypeQuestion = Question.TypeQuestion
                };
            }
            return null;
        }

        internal override void SetGivenAnswers()
        {
            // Restores a saved answer. A null answer becomes empty, which reads back as
            // unanswered.
            this.Answer = Question.UserAnswer == null ? String.Empty : Question.UserAnswer.ToString();
        }
    }
}
