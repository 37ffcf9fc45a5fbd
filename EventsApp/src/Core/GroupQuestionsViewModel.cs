/*
 * Runs one page of a survey: it builds a question cell for each supported question in a group,
 * collects the cells' answers, and passes saving and navigation to the SurveyService. The
 * constructor sets the title, image and button labels from the service's current position.
 * Appearing builds the cell list once and refreshes the position label. Next checks mandatory
 * answers, asks the service for a routing rule, saves the answers when editing is allowed, and
 * then navigates; Prev navigates back without collecting anything. The save-and-close methods skip
 * the mandatory check, and every answer path reads the shared controls list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Acr.UserDialogs;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using static AppCore.Utils;
using Nostromo.Annotations;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using Plugin.Media;
using ReactiveUI;
using Xamarin.Forms;

namespace EventsApp.Core
{
    public class GroupQuestionsViewModel : BaseViewModel
    {
        private readonly SurveyService surveyService;
        private readonly AppSurveyGroupQuestionsModel group;
        /// <summary>
        /// Filled only by FillControlsPage and read by getGivenAnswers; before the first Appearing
        /// it is empty, so collecting answers yields an empty list and passes the mandatory check.
        /// </summary>
        private List<BaseQuestionViewModel> controls;
        /// <summary>
        /// Wraps the same list object that controls refers to, so the displayed cells are the ones
        /// whose answers get collected.
        /// </summary>
        private DynamicListSource _dynControls;

        public DeferredAppContentModule Contents { get; set; }

        private string image;
        private string nextButton;
        private bool prevButtonVisible;
        private string groupQuestionPosition;
        private string description;
        public bool ShowToolbarSave;

        public ICommand NextQuestionsGroupCommand { get; set; }
        public ICommand PrevQuestionsGroupCommand { get; set; }

        public DynamicListSource DynControls  {
            get { return _dynControls; }  
            set { this.RaiseAndSetIfChanged(ref _dynControls, value); }
        }

        public string Image
        {
            get { return image; }
            set { this.RaiseAndSetIfChanged(ref image, value); }
        }

        public string NextButton
        {
            get { return nextButton; }
            set { this.RaiseAndSetIfChanged(ref nextButton, value); }
        }

        public bool PrevButtonVisible
        {
            get { return prevButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref prevButtonVisible, value); }
        }

        public string GroupQuestioPosition
        {
            get { return groupQuestionPosition; }
            set { this.RaiseAndSetIfChanged(ref groupQuestionPosition, value); }
        }

        public string Description
        {
            get { return description; }
            set { this.RaiseAndSetIfChanged(ref description, value); }
        }
        /// <summary>
        /// Set once in the constructor and copied into each cell as it is built, so every cell
        /// shares the page's read-only state.
        /// </summary>
        public bool EditingEnabled { get;  }

        public bool ShowExportReportIcon { get; set;  }
        /// <summary>
        /// Cleared after the first Appearing.
        /// </summary>
        bool first = true;

        public GroupQuestionsViewModel(IAppCoreContext context, SurveyService surveyService, AppSurveyGroupQuestionsModel group, bool isReadOnly) :base(context)
        {
            this.surveyService = surveyService;
            this.group = group;

            EditingEnabled = !isReadOnly;

            controls = new List<BaseQuestionViewModel>();

            // A group with ShowGroupTitle false gets an empty title rather than its stored one.
            Title = group.ShowGroupTitle ? group.Title : String.Empty;
            Description = surveyService.GetPageDescription();

            // Contents is a settable property and is not assigned before this line, so a group
            // with a header image relies on it being non-null here.
            Image = !string.IsNullOrEmpty(group.HeaderImg) ? Contents.GetLocalPath(group.HeaderImg) : string.Empty;

            // Example: with CurrentPosition 4 and GroupsCount 5, 4 + 1 equals 5, so the label
            // below becomes SaveAndExit; at position 3 it stays NextOpportunity.
            NextQuestionsGroupCommand = ReactiveCommand.CreateFromTask(() => NextQuestionsGroup());
            // On the last group the button reads "save and exit" instead of "next".
            NextButton = surveyService.CurrentPosition + 1 == surveyService.GroupsCount ? Catalog.GetValue("SaveAndExit") : Catalog.GetValue("NextOpportunity");

            PrevQuestionsGroupCommand = ReactiveCommand.CreateFromTask(() => PrevQuestionsGroup());
            // Position is zero-based, so the first group hides the back button.
            PrevButtonVisible = surveyService.CurrentPosition > 0;

            // The toolbar save is hidden for presence surveys, read-only views and open surveys.
            ShowToolbarSave = !surveyService.ForUserPresence && EditingEnabled && !surveyService.IsOpenSurvey;

            ShowExportReportIcon = surveyService.CanExportPdf;
        }

        public async override System.Threading.Tasks.Task Appearing()
        {
            await base.Appearing();


            // Controls are built once. Rebuilding them on each return to the page would append
            // duplicates to the list and lose unsaved input.
            if (first)
            {
                // FillControlsPage returns the controls field itself, not a copy.
                DynControls = new DynamicListSource(FillControlsPage());
                first = false;
            }

            // Shown one-based, e.g. CurrentPosition 2 of 5 groups reads "3/5"; it is updated on
            // every appearance because it does not depend on the cells.
            GroupQuestioPosition = $"{surveyService.CurrentPosition + 1}/{surveyService.GroupsCount}";
        }

        /// <summary>
        /// Appends to the shared controls field. Question types other than the four listed produce
        /// no control and are never checked.
        /// </summary>
        private List<BaseQuestionViewModel> FillControlsPage()
        {
            // Cells follow the order of group.Questions, which is also the order in which answers
            // are collected and saved.
            foreach (var question in group.Questions)
            {
                BaseQuestionViewModel controlAux = null;

                switch (question.TypeQuestion)
                {
                    case ("aperta"):
                        // A mandatory question gets " *" appended to its title, e.g. "Age" becomes
                        // "Age *"; the same rule is repeated in each case below.
                        var questionOpen = new QuestionOpenCellViewModel
                        {
                            Title = question.IsMandatory ? question.Title + " *" : question.Title,
                            IsReasonRequired = question.IsReasonRequested,
                            Reason = question.Reason,
                            Question = question
                        };
                        controlAux = questionOpen;
                        // Must run after Question is set, since it reads Question.UserAnswer.
                        controlAux.SetGivenAnswers();
                        break;
                    case ("multipla"):
                    // Both type values share one cell type; the number of allowed selections comes
                    // from NumMaxAnswers.
                    case ("singola"):
                        var questionMultiple = new QuestionMultipleCellViewModel(question.Answers)
                        {
                            Title = question.IsMandatory ? question.Title + " *" : question.Title,
                            IsReasonRequired = question.IsReasonRequested,
                            Reason = question.Reason,
                            MaxAnswersAllowed = question.NumMaxAnswers,
                            Question = question
                        };

                        controlAux = questionMultiple;
                        controlAux.SetGivenAnswers();
                        break;
                    case ("sino"):
                        // The yes/no cell takes the catalog to localize its option titles.
                        var questionYesNo = new QuestionYesNoCellViewModel(Catalog)
                        {
                            Title = question.IsMandatory ? question.Title + " *" : question.Title,
                            IsReasonRequired = question.IsReasonRequested,
                            Reason = question.Reason,
                            Question = question
                        };

                        controlAux = questionYesNo;
                        controlAux.SetGivenAnswers();
                        break;
                    case ("peso"):
                        var questionWeight = new QuestionWeightCellViewModel
                        {
                            Title = question.IsMandatory ? question.Title + " *" : question.Title,
                            IsReasonRequired = question.IsReasonRequested,
                            Reason = question.Reason,
                            Question = question
                        };

                        controlAux = questionWeight;
                        controlAux.SetGivenAnswers();
                        break;
                }

                // An unrecognized TypeQuestion leaves controlAux null, so the question is neither
                // shown nor counted for the mandatory check.
                if (controlAux != null)
                {
                    // Set after SetGivenAnswers, so a read-only page still shows the restored
                    // answers.
                    controlAux.EditingEnabled = EditingEnabled;
                    controls.Add(controlAux);
                }
                    
            }
            
            return controls;
        }

        private async System.Threading.Tasks.Task NextQuestionsGroup()
        {
            var answers = new List<SurveyAnswer>();
            // When read-only, navigation goes on even if mandatory answers are missing, and the
            // rules are checked against whatever answers exist.
            if (getGivenAnswers(out answers, true) || !EditingEnabled)
            {
                // Stays empty unless the rule is RouteToGroup.
                var route = string.Empty;
                // The service returns the rule and a route string together; the route is used only
                // for RouteToGroup.
                var (rule, ruleRoute) = surveyService.verifyRouteForGroupAnswers(group, answers);
                // Only a RouteToGroup rule supplies a target group. Ending the survey clears any
                // route.
                var endSurvey = rule == SurveyService.Rule.EndSurvey;
                if (rule == SurveyService.Rule.RouteToGroup)
                    route = ruleRoute;

                if (EditingEnabled)
                {
                    foreach (var a in answers)
                    {
                        // Answers are saved before navigating, and only when editing is allowed.
                        surveyService.SaveAnswer(a);
                    }
                }

                if (endSurvey)
                    route = null;

                await surveyService.NavigateToNextOrPrevQuestionGroup(false, Navigator, navigateToNext:true, endSurvey:endSurvey, linkedGroup:route);
            }
            else
            {
                // Reached only when editing is on and a mandatory answer is missing; nothing is
                // saved and the page stays open.
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("ErrorMissingMandatoryQuestion"));
            }
            return;
        }

        private async System.Threading.Tasks.Task PrevQuestionsGroup()
        {
            // Nothing from this page is collected or saved before going back.
            await surveyService.NavigateToNextOrPrevQuestionGroup(false, Navigator, false, false, null);
        }

        /// <summary>
        /// Returns false at the first mandatory question without an answer, leaving the answer list
        /// partly filled. With mandatoryCheck false it always returns true.
        /// </summary>
        private bool getGivenAnswers(out List<SurveyAnswer> answers, bool mandatoryCheck)
        {
            // Replaces whatever list the caller passed in.
            answers = new List<SurveyAnswer>();
            foreach (var c in controls)
            {
                SurveyAnswer answer = c.GetGivenAnswers();
                // Example: with three cells where the second is mandatory and unanswered, this
                // returns false holding only the first cell's answer.
                if (answer == null && c.Question.IsMandatory && mandatoryCheck)
                    return false;

                // Unanswered optional questions add no entry, so the list can be shorter than
                // controls.
                if (answer != null)
                    answers.Add(answer);
            }
            return true;
        }

        public async System.Threading.Tasks.Task CloseWithoutSave()
        {
            await surveyService.ExitWithoutSave();
        }

        public async System.Threading.Tasks.Task SaveAndClose()
        {
            var answers = new List<SurveyAnswer>();
            // Skips the mandatory check, so a partial save keeps whatever has been answered.
            getGivenAnswers(out answers, false);
            foreach (var a in answers)
            {
                surveyService.SaveAnswer(a);
            }

            // The head stays open, unlike in SaveFinishAndClose.
            await surveyService.SaveAndSendAnswers(closeSurveyHead: false);
        }
        /// <summary>
        /// Same collection and saving as SaveAndClose, but it ends with the service call that also
        /// closes the survey head.
        /// </summary>
        public async System.Threading.Tasks.Task SaveFinishAndClose()
        {
            var answers = new List<SurveyAnswer>();
            getGivenAnswers(out answers, false);
            foreach (var a in answers)
            {
                surveyService.SaveAnswer(a);
            }

            await surveyService.SaveAndSendAnswersAndCloseSurveyHead();
        }

        internal async System.Threading.Tasks.Task ShareSurveyReportPdf()
        {
            await surveyService.ShareSurveyReportPdf();
        }
    }
}
