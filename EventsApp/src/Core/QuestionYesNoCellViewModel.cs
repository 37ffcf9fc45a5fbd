/*
 * Presents a survey question as a single-choice Yes/No pair whose ids are "true" and "false". Taps
 * select one option when editing is enabled, GetGivenAnswers turns the selection or a lone reason
 * into a SurveyAnswer, and SetGivenAnswers restores the selection from the question's stored
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmHelpers;
using Nostromo.Annotations;
using Nostromo.Interfaces;
using ReactiveUI;
using static AppCore.Utils;

namespace EventsApp.Core
{
    public class QuestionYesNoCellViewModel : BaseQuestionViewModel
    {
        private readonly List<Answer> yesNoAnswers;

        public QuestionYesNoCellViewModel(IAppCatalog catalog)
        {
            yesNoAnswers = new List<Answer>
            {
                new Answer {Id = "true", Title =  catalog.GetValue("Yes")},
                new Answer {Id = "false", Title = catalog.GetValue("No")}
            };

            var answers = yesNoAnswers.Select(a => new SurveyAnswerViewModel
            {
                Id = a.Id,
                Title = a.Title,
                IsSelected = false,
                AnswerSelected = ReactiveCommand.Create(() =>
                {
                    // Each command captures its own Answer, so a tap passes that option's id to
                    // AnswerSelected.
                    AnswerSelected(a);
                })
            });

            Answers = new ExtraObservableCollection<SurveyAnswerViewModel>(answers);
        }

        private void AnswerSelected(Answer a)
        {
            if (!EditingEnabled)
                return;

            // All options are cleared before one is set, keeping at most one selected.
            foreach (var av in Answers)
            {
                av.IsSelected = false;
            }

            Answers.FirstOrDefault(sa => sa.Id.Equals(a.Id)).IsSelected = true;
        }

        internal override SurveyAnswer GetGivenAnswers()
        {
            var answer = Answers.FirstOrDefault(a => a.IsSelected);

            if (answer != null)
            {
                return new SurveyAnswer { Answer = answer.Id, TypeQuestion = Question.TypeQuestion, Reason = Reason, QuestionId = Question.CorrelationId };
            }
            else
            {
                // With nothing selected, a reason alone still counts when the question asks for
                // one and the text is not blank; the answer is then an empty string.
                if (Question.IsReasonRequested && !string.IsNullOrWhiteSpace(Reason))
                {
                    return new SurveyAnswer { Answer = string.Empty, TypeQuestion = Question.TypeQuestion, Reason = Reason, QuestionId = Question.CorrelationId };
                }
            }

            return null;
        }

        internal override void SetGivenAnswers()
        {
            if (Question.UserAnswer != null)
            {
                // Lowercased to match the ids: a stored bool true prints as "True" and becomes
                // "true".
                var answer = Question.UserAnswer.ToString().ToLower();
                foreach (var a in Answers)
                {
                    a.IsSelected = (a.Id.ToLower() == answer);
                }
            }
        }
    }
}
