/*
 * Presents a survey question answered by picking one weight from 1 to 5. Each option gets a
 * command that sends its selection back here, where the option's title is parsed into the stored
 * weight. GetGivenAnswers packages that weight for saving, and SetGivenAnswers restores an earlier
 * user answer.
 */
using AppCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EventsApp.Core
{
    public class QuestionWeightCellViewModel : BaseQuestionViewModel
    {
        private int givenAnswer;
        private readonly List<string> weightAnswers = new List<string> { "1", "2", "3", "4", "5" };
        public QuestionWeightCellViewModel()
        {
            // Each lambda captures its own answer, so the command passes the exact option that was
            // tapped.
            var answers = weightAnswers.Select(a =>
            {
                var answer = new SurveyAnswerViewModel()
                {
                    Title = a,
                };

                answer.AnswerSelected = ReactiveUI.ReactiveCommand.CreateFromTask(() =>
                {
                    return AnswerSelected(answer);
                });

                return answer;
            });

            Answers = new MvvmHelpers.ExtraObservableCollection<SurveyAnswerViewModel>(answers);
        }
        async Task AnswerSelected(SurveyAnswerViewModel item)
        {
            // When editing is off, taps change neither the selection nor the stored weight.
            if (!EditingEnabled)
                return;

            foreach (var answer in Answers)
                answer.IsSelected = false;

            item.IsSelected = true;

            // The titles are "1" to "5", so parsing yields the weight; a failed parse would leave
            // 0, which counts as unanswered.
            int.TryParse(item.Title, out var number);

            givenAnswer = number;

        }

        internal override SurveyAnswer GetGivenAnswers()
        {
            // Zero means no weight was chosen; an answer of 0 is still returned when a reason is
            // requested and filled in.
            if (givenAnswer == 0)
            {
                if (Question.IsReasonRequested && !string.IsNullOrWhiteSpace(Reason))
                {
                    return new SurveyAnswer
                    {
                        Answer = 0,
                        TypeQuestion = Question.TypeQuestion,
                        Reason = Reason,
                        QuestionId = Question.CorrelationId
                    };
                }

                return null;
            }
            return new SurveyAnswer
            {
                Answer = givenAnswer,
                TypeQuestion = Question.TypeQuestion,
                Reason = Reason,
                QuestionId = Question.CorrelationId
            };
        }

        internal override async void SetGivenAnswers()
        {
            if (Question.UserAnswer != null)
            {
                var answer = Answers.Where(a => a.Title == Question.UserAnswer.ToString()).FirstOrDefault();
                if (answer != null)
                {
                    // Set directly because AnswerSelected returns early when editing is disabled,
                    // and givenAnswer then stays 0.
                    answer.IsSelected = true;
                    await AnswerSelected(answer);
                }
            }
        }
    }
}
