/*
 * Runs a survey split into question groups. The constructor reads its settings from the page
 * payload and starts a load step. That step fetches the groups and the user's earlier answers,
 * marks those answers on the question models, and shows the first group as a modal. Each group's
 * view model calls back into SaveAnswer, which keeps one answer per question id, and into
 * NavigateToNextOrPrevQuestionGroup, which moves CurrentPosition in list order, by routing rules,
 * or back along the groups actually visited. Moving past the last group calls SaveAndSendAnswers,
 * which posts the answers, can close the survey head, pops the modal and may open a people page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AppCore;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.API;
using Newtonsoft.Json;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using static Nostromo.Build;

namespace EventsApp.Core
{ 
    public class SurveyService
    {
        /// <summary>
        /// Outcome of a routing check. None means continue in list order, EndSurvey jumps past the
        /// last group, and RouteToGroup comes with the id of the target group.
        /// </summary>
        public enum Rule
        {
            None,
            EndSurvey,
            RouteToGroup
        }

        /// <summary>
        /// Index into groups of the group being shown. A value equal to GroupsCount means the
        /// survey is finished and the answers are sent.
        /// </summary>
        public int CurrentPosition { get; private set; }
        /// <summary>
        /// Stack of correlation ids of the groups left by forward moves or jumps. Going back pops
        /// the last id, so backward navigation retraces the path actually taken rather than list
        /// order.
        /// </summary>
        private List<string> BackGroupsNavigation = new List<string>();
        public int GroupsCount => groups.Count();
        public bool ForUserPresence { get; set; }
        /// <summary>
        /// Set to false by Init when the server returns earlier answers, so the people page opens
        /// after saving only when the survey is filled in for the first time.
        /// </summary>
        private bool navigateToPeople = true;
        public bool IsOpenSurvey { get; set; }
        private List<AppSurveyGroupQuestionsModel> groups;
        /// <summary>
        /// Answers given in this session, keyed by question id. These are the only answers posted
        /// and the only ones routing rules are evaluated against.
        /// </summary>
        private Dictionary<string, SurveyAnswer> _userAnswers;
        /// <summary>
        /// Answers loaded from the server. They are read only by CheckMandatoryAnswers, as a
        /// fallback when the session has no answer for a question.
        /// </summary>
        private Dictionary<string, SurveyAnswer> _storedAnswers;
        private AppPage _page;
        private IPageNavigator _navigator;
        private IAppCoreContext _context;
        private IRestAppModule _rest;
        private ILocalMachineAppModule _localMachine;
        private IAppCatalog _catalog;

        private readonly NavigationPages pages;
        private readonly SurveyHead surveyHead;
        private IDisposable loader;
        /// <summary>
        /// Navigator given at construction. It is kept even when a navigation call replaces
        /// _navigator, and it opens the people page after the survey modal is closed.
        /// </summary>
        private readonly IPageNavigator baseNavigator;
        private Newtonsoft.Json.Linq.JObject _options;
        private string leadContactEventId;
        private string userPresencePeoplePageId;
        /// <summary>
        /// True when the head status is 0 or less. With no head the status defaults to 1, so the
        /// survey can be edited.
        /// </summary>
        private bool isReadonly;

        /// <summary>
        /// Looks only at session answers, not stored ones, and returns null for an id that was
        /// never answered in this session.
        /// </summary>
        public SurveyAnswer GetLocalAnswer(string questionid)
        {
            SurveyAnswer answer = null;
            if (!_userAnswers.TryGetValue(questionid, out answer))
                answer = null;

            return answer;
        }

        public string GetPageTitle()
        {
            return _page.Title;
        }

        public string GetPageDescription()
        {
            // Returns null when the payload has no description key.
            return _page.Payload["description"]?.ToString();
        }

        public bool CanExportPdf { get; set; }

        public SurveyService(IAppCoreContext context, AppPage page, IPageNavigator navigator, IRestAppModule rest, ILocalMachineAppModule localMachine, IAppCatalog catalog, Newtonsoft.Json.Linq.JObject options, NavigationPages pages, SurveyHead surveyHead, IDisposable loader = null)
        {
            _catalog = catalog;
            this.pages = pages;
            this.surveyHead = surveyHead;
            this.loader = loader;
            baseNavigator = navigator;
            _localMachine = localMachine;
            _rest = rest;
            _context = context;
            _page = page;
            _navigator = navigator;
            _options = options;
            // Example: status 1 gives editable, status 0 or -1 gives read-only, and a null head
            // counts as 1, so editable.
            isReadonly = (surveyHead?.Status ?? 1) <= 0;
            IsOpenSurvey = page.Payload.Value<bool>("isOpen");
            // Needs both a PDF template name and a head whose status is exactly 0. A null head
            // makes the comparison false, so export also implies read-only mode.
            CanExportPdf = !string.IsNullOrWhiteSpace(page.Payload.Value<string>("templatePdf")) && (surveyHead?.Status == 0);

            _userAnswers = new Dictionary<string, SurveyAnswer>();
            _storedAnswers = new Dictionary<string, SurveyAnswer>();
            groups = new List<AppSurveyGroupQuestionsModel>();

            // With no options, or no leadContactEvent key, no lead-contact parameter is added to
            // the endpoints.
            leadContactEventId = _options?["leadContactEvent"]?.ToString();
            userPresencePeoplePageId = page.Payload["userPresencePeoplePage"]?.ToString();
            ForUserPresence = !string.IsNullOrWhiteSpace(userPresencePeoplePageId);

            // Init is async void and is not awaited, so the constructor returns before loading
            // finishes. All fields Init reads are assigned above this line.
            Init();
        }

        private void deinit()
        {
           
        }

        private async void Init()
        {
            // Reuses the caller's loader when one is given. It is disposed either when the first
            // group is shown or on the error path below.
            loader = loader ?? UserDialogs.Instance.Loading("");

            var surveyActive = false;

            var success = true;
            string error = null;

            try
            {
                // The assignment inside the condition records whether the survey is active; the
                // final branch reads it to pick between navigation and the alert.
                if (surveyActive = IsSurveyActive(_page))
                {
                    var groups_data = _page.Payload.Value<Newtonsoft.Json.Linq.JArray>("groups");

                    // Replaces the empty list from the constructor. If the payload has no groups
                    // array, the null token throws here and the outer catch shows its message.
                    groups = groups_data.ToObject<List<AppSurveyGroupQuestionsModel>>();

                    var moduleId = _page.Payload["moduleId"].ToString();

                    // Example: moduleId m1 and head h9 give survey_answer/myanswer/m1/h9. Without
                    // a head the last segment is empty.
                    var endpointUrl = $"survey_answer/myanswer/{moduleId}/{surveyHead?.Id}";

                    if (!string.IsNullOrEmpty(leadContactEventId))
                        endpointUrl += $"?leadContactEventId={leadContactEventId}";

                    var ansvers_res = await _rest.Get(endpointUrl);
                    // Any exception from this call or the lines above ends in the outer catch,
                    // which ends loading with an alert instead of showing a group.
                    ansvers_res.ThrowIfNotSuccess();

                    var _answers = ansvers_res.ContentAs<List<SurveyAnswer>>();

                    // Any returned answer means the survey was filled in before, so the people
                    // page is skipped after saving.
                    if (_answers != null && _answers.Count() > 0)
                    {
                        navigateToPeople = false;
                        foreach (var _answer in _answers)
                        {
                            // This per-answer try swallows failures, so one malformed answer
                            // leaves the others to be applied.
                            try
                            {
                                if (_answer.RawAnswer != null)
                                {
                                    // Loaded answers go only into _storedAnswers and onto the
                                    // question models. _userAnswers stays empty until the views
                                    // call SaveAnswer, so only answers given again are posted.
                                    _storedAnswers[_answer.QuestionId] = _answer;
                                    var q1 = getQuestionById(_answer.QuestionId);
                                    if (q1 != null)
                                    {
                                        q1.Reason = _answer.Reason;

                                        switch (_answer.TypeQuestion)
                                        {
                                            case "aperta":
                                                q1.UserAnswer = JsonConvert.DeserializeObject<string>(_answer.RawAnswer);
                                                break;
                                            case "singola":
                                                // RawAnswer is JSON holding the chosen option id.
                                                // Example: "o2" selects option o2 and clears every
                                                // other option. A non-string value leaves the
                                                // selections as they were.
                                                var asString = JsonConvert.DeserializeObject<object>(_answer.RawAnswer) as string;
                                                if (asString != null)
                                                {
                                                    foreach (var option in q1.Answers)
                                                        option.IsSelected = asString?.Equals(option.Id) == true;
                                                }
                                                break;
                                            case "multipla":
                                                // RawAnswer is a JSON array of option ids. With
                                                // ["o1","o3"], exactly those two options are marked
                                                // selected.
                                                var asStringArray = JsonConvert.DeserializeObject<IEnumerable<string>>(_answer.RawAnswer);
                                                foreach (var option in q1.Answers)
                                                    option.IsSelected = asStringArray.Contains(option.Id);
                                                break;

                                            case "sino":
                                                if (string.IsNullOrEmpty(_answer.RawAnswer))
                                                {
                                                    break;
                                                }

                                                // Deserializing to object yields a bool only for
                                                // JSON true or false. Any other value leaves
                                                // UserAnswer unset.
                                                var asBool = JsonConvert.DeserializeObject<object>(_answer.RawAnswer);

                                                if (asBool is bool)
                                                {
                                                    bool isTrue = (bool)asBool;
                                                    q1.UserAnswer = isTrue;
                                                }
                                                break;

                                            case "peso":
                                                q1.UserAnswer = JsonConvert.DeserializeObject<string>(_answer.RawAnswer);
                                                break;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                success = false;
                error = exc.Message;
            }
            // Only an active survey that loaded without error shows a group. An inactive one
            // reaches the alert with error still null, so it shows SurveySuspended.
            if (surveyActive & success)
                await NavigateToNextOrPrevQuestionGroup(true, loader: loader);
            else
            {
                loader.Dispose();
                loader = null;
                await pages.Alert(error ?? "SurveySuspended", _navigator);
            }
        }
        public static bool IsSurveyActive(AppPage page)
        {
            // A missing or zero bound means no limit on that side. Example: with start 1000 and
            // current timestamp 900, the survey is not active yet.
            var startTs = page.Payload["availabilityStartDateTs"]?.ToObject<long>() ?? 0;
            var endTs = page.Payload["availabilityEndDateTs"]?.ToObject<long>() ?? 0;

            if (startTs > 0 && Timestamp.Current() < startTs)
                return false;
            if (endTs > 0 && Timestamp.Current() > endTs)
                return false;
            return true;
        }

        /// <summary>
        /// Scans the groups in order and returns the first exact, case-sensitive match on
        /// CorrelationId, or null if none matches.
        /// </summary>
        private AppSurveyQuestionModel getQuestionById(string questionId)
        {
            AppSurveyQuestionModel question = null;
            foreach (var group in groups)
            {
                question = group.Questions.FirstOrDefault(f => f.CorrelationId == questionId);
                if (question != null)
                    break;
            }

            return question;
        }

        private IEnumerable<AppSurveyQuestionModel> questions()
        {
            return groups.SelectMany(g => g.Questions);
        }

        private AppSurveyGroupQuestionsModel GetCurrentQuestionsGroup()
        {
            // ElementAt throws when CurrentPosition is out of range.
            // NavigateToNextOrPrevQuestionGroup calls this only when the position is not equal to
            // GroupsCount.
            return groups.ElementAt(CurrentPosition);
        }

        /// <summary>
        /// A rule from an answer wins over the group's own settings. Among those settings, the
        /// group's EndSurvey flag is checked before its LinkedGroup.
        /// </summary>
        public (Rule rule, string linkedGroupId) verifyRouteForGroupAnswers(AppSurveyGroupQuestionsModel group, IEnumerable<SurveyAnswer> answers)
        {
            var rule = verifyRouteByAnswerRule(group.Questions, answers);
            if (rule.rule != Rule.None)
                return rule;
            if (group.EndSurvey == true)
                return (Rule.EndSurvey, null);
            else if (!string.IsNullOrEmpty(group.LinkedGroup))
                return (Rule.RouteToGroup, group.LinkedGroup);
            return (Rule.None, null);
        }

        /// <summary>
        /// Only single-choice answers are checked. The first one whose chosen option ends the
        /// survey or links a group decides the result, and later answers are ignored. Answers to
        /// questions outside the given list find no question and are skipped.
        /// </summary>
        public (Rule rule, string linkedGroupId) verifyRouteByAnswerRule(IEnumerable<AppSurveyQuestionModel> questions, IEnumerable<SurveyAnswer> answers) {
            var returnValue = Rule.None;
            string linkedGroup = null;
            Answer linkedAnswer = null;
            foreach (var answer in answers)
            {
                if (answer.TypeQuestion.Equals("singola", StringComparison.CurrentCultureIgnoreCase))
                {
                    var question = questions.FirstOrDefault(q => q.CorrelationId.Equals(answer.QuestionId, StringComparison.CurrentCultureIgnoreCase));

                    // Uses the Answer object when present, and otherwise parses RawAnswer.
                    // Example: a chosen option o2 with LinkedGroup g5 gives (RouteToGroup, g5). If
                    // o2 also had EndSurvey set, the result would be EndSurvey.
                    var answerCompare = (answer.Answer?.ToString() ?? JsonConvert.DeserializeObject<object>(answer.RawAnswer)?.ToString());

                    linkedAnswer = question != null ? question.Answers.FirstOrDefault(a => a.Id.Equals(answerCompare, StringComparison.CurrentCultureIgnoreCase) && (a.EndSurvey || !string.IsNullOrWhiteSpace(a.LinkedGroup))) : null;
                    if (linkedAnswer != null)
                        break;
                }
            }

            if (linkedAnswer != null)
            {
                var answerGroup = linkedAnswer.LinkedGroup;
                if (linkedAnswer.EndSurvey)
                    returnValue = Rule.EndSurvey;
                else if (!String.IsNullOrEmpty(answerGroup))
                {
                    linkedGroup = answerGroup;
                    returnValue = Rule.RouteToGroup;
                }
            }
            return (returnValue, linkedGroup);
        }

        /// <summary>
        /// With first set, the position is not moved and the current group is shown as a modal.
        /// Otherwise a linked group jumps to that group, endSurvey moves to the end, navigateToNext
        /// advances by one, and anything else goes back to the last group on the stack.
        /// </summary>
        public async Task NavigateToNextOrPrevQuestionGroup(bool first = false, IPageNavigator navigator = null, bool navigateToNext = true, bool endSurvey = false, string linkedGroup = null, IDisposable loader = null)
        {
            if (navigator != null)
                _navigator = navigator;
            if(!first)
            {
                if (!endSurvey  && !string.IsNullOrWhiteSpace(linkedGroup))
                {
                    var gr = groups.FirstOrDefault(g => g.CorrelationId.Equals(linkedGroup, StringComparison.CurrentCultureIgnoreCase));
                    // The current id is pushed before a jump, so going back returns here. Example:
                    // a jump from index 0 to g3 at index 3 leaves the stack holding the id at
                    // index 0.
                    BackGroupsNavigation.Add(groups.ElementAt(CurrentPosition).CorrelationId);
                    CurrentPosition = groups.IndexOf(gr);
                }
                else if (endSurvey)
                    CurrentPosition = GroupsCount;
                else if(navigateToNext)
                {
                    BackGroupsNavigation.Add(groups.ElementAt(CurrentPosition).CorrelationId);
                    CurrentPosition += 1;
                }
                else
                {   var prevGroupId = BackGroupsNavigation.Last();
                    BackGroupsNavigation.Remove(prevGroupId);
                    var gr = groups.FirstOrDefault(g => g.CorrelationId.Equals(prevGroupId, StringComparison.CurrentCultureIgnoreCase));
                    CurrentPosition = groups.IndexOf(gr);
                }
            }
            // Reaching the end saves and sends the answers without closing the survey head.
            if (CurrentPosition == GroupsCount)
            {
                loader?.Dispose();

                await SaveAndSendAnswers();
            }
            else
            {
                var group = GetCurrentQuestionsGroup();

                // Each group gets a new view model that holds this service, so answers and
                // navigation requests come back here.
                var viewModel = Nostromo.Build.ViewModel<GroupQuestionsViewModel>(() => new GroupQuestionsViewModel(_context, this, group, isReadonly));

                // Copies session answers onto the group's questions, so a group shown again keeps
                // what the user entered. Question ids are compared case-insensitively.
                if (_userAnswers?.Any() == true)
                {
                    foreach (var question in group.Questions)
                    {
                        var userAnswer = _userAnswers.FirstOrDefault(a => a.Value.QuestionId.Equals(question.CorrelationId, StringComparison.CurrentCultureIgnoreCase)).Value;
                        if (userAnswer != null)
                        {
                            question.UserAnswer = userAnswer.Answer;
                            question.Reason = userAnswer.Reason;
                        }
                    }
                }
                if (viewModel != null)
                {
                    // The first group opens as a modal. Later groups replace the navigator's root
                    // instead of stacking pages, so back navigation relies on
                    // BackGroupsNavigation.
                    if (first)
                    {
                        loader?.Dispose();
                        await _navigator.PushModalAsync(viewModel);
                    }
                    else
                    {
                        loader?.Dispose();
                        await _navigator.SetNewRootAsync(viewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing in read-only mode or for a null answer. Otherwise the new answer replaces
        /// any earlier one for the same question id.
        /// </summary>
        public void SaveAnswer(SurveyAnswer answer)
        {
            if (isReadonly)
                return;

            if (answer != null)
            {
                var userSavedAnswers = _userAnswers.FirstOrDefault(a => a.Value.QuestionId.Equals(answer.QuestionId)).Value;
                if (userSavedAnswers != null)
                    _userAnswers.Remove(userSavedAnswers.QuestionId);
                _userAnswers[answer.QuestionId] = answer;
            }
        }

        /// <summary>
        /// Walks the groups along the route the session answers would take, starting from the first
        /// group. Every mandatory question must have a session or stored answer. Example: if g1's
        /// answers route to g3, g2 is never checked. It returns false when there are no groups.
        /// </summary>
        public bool CheckMandatoryAnswers(AppSurveyGroupQuestionsModel group = null, List<AppSurveyGroupQuestionsModel> alreadyVisited = null)
        {
            if (alreadyVisited == null)
                alreadyVisited = new List<AppSurveyGroupQuestionsModel>();
            if (group == null)
                group = groups.FirstOrDefault();
            if (group == null)
                return false;
            // A group already checked returns true, which ends routing loops instead of recursing
            // forever.
            if (alreadyVisited.Contains(group))
                return true;
            alreadyVisited.Add(group);
            foreach (var question in group.Questions)
            {
                var ans = GetLocalAnswer(question.CorrelationId);
                if (ans == null)
                    _storedAnswers.TryGetValue(question.CorrelationId, out ans);
                if (ans == null && question.IsMandatory)
                    return false;
            }
            // Routing here uses only session answers, so stored answers count toward completeness
            // but not toward the route.
            var nextStep = verifyRouteForGroupAnswers(group, _userAnswers.Values);
            if (nextStep.rule == Rule.EndSurvey)
                return true;
            else if (nextStep.rule == Rule.RouteToGroup)
                return CheckMandatoryAnswers(groups.FirstOrDefault(g => g.CorrelationId == nextStep.linkedGroupId), alreadyVisited);
            // The group after the current one in list order. If there is none, the route has
            // reached the end and every mandatory question on it has an answer.
            var nextGroup = groups.SkipWhile(g => g != group).SkipWhile(g => g == group).FirstOrDefault();
            if (nextGroup == null)
                return true;
            return CheckMandatoryAnswers(nextGroup, alreadyVisited);
        }

        /// <summary>
        /// Decides how a survey page opens. An open survey or an editable single-use head starts a
        /// service that shows its own modal, so null is returned. An inactive survey or an already
        /// completed single-use head shows an alert. Any other case returns the list of heads.
        /// </summary>
        public static async Task<IPageViewModel> GetSurveyViewModel(IAppCoreContext context, AppPage page, IPageNavigator navigator, IRestAppModule restClient, ILocalMachineAppModule localMachine, IAppCatalog catalog, Newtonsoft.Json.Linq.JObject options, NavigationPages navigationPages, object p = null)
        {
            // An absent limit is parsed from an empty string. Only a parsed limit whose Value is
            // exactly 1 counts as single-use.
            var onlyOne = TimeLimitDefinition.Parse(page.Payload["limit"]?.ToString() ?? "").Value == 1;

            if (page.Payload.Value<bool>("isOpen"))
            {
                var service = new SurveyService(context, page, navigator, restClient, localMachine, catalog, options, navigationPages, null);
                return null;
            }
            if (!IsSurveyActive(page))
            {
                await navigationPages.Alert("SurveySuspended", navigator);
                return null;
            }
            if (onlyOne)
            {
                try
                {
                    // Looks up the head by the payload's moduleId, or by the page id when that key
                    // is missing.
                    var _mod = await context.ResolveModule<SurveyHeadModule>().Single(page.Payload["moduleId"]?.ToString() ?? page.CorrelationId);
                    var headSurvey = _mod;
                    if (headSurvey != null && headSurvey.Status > 0)
                    {
                        // A status above 0 means the head is still open, so the service starts in
                        // editable mode.
                        var service = new SurveyService(context, page, navigator, restClient, localMachine, catalog, options, navigationPages, headSurvey);
                        return null;
                    }
                    await navigationPages.Alert("SurveyAlreadyCompiled", navigator);
                    return null;
                }
                catch (Exception exc)
                {
                    // A failed lookup shows its exception message instead of opening the survey.
                    await navigationPages.Alert(exc.Message, navigator);
                    return null;
                }
            }
            return ViewModel(() => new ViewModels.Survey.SurveyHeadListViewModel(context, page, page.CorrelationId));

        }

        public async Task ExitWithoutSave()
        {
            // In read-only mode the survey closes without asking. Otherwise the user must confirm
            // discarding.
            if (isReadonly || await UserDialogs.Instance.ConfirmAsync(_catalog.GetValue("ExitSurvey")))
            {
                await _navigator.PopModalAsync();
                deinit();
            }
        }

        public Task SaveAndSendAnswersAndCloseSurveyHead()
        {
            return SaveAndSendAnswers(true);
        }
        /// <summary>
        /// In read-only mode this just closes the survey. When closing the head, it first requires
        /// CheckMandatoryAnswers to pass.
        /// </summary>
        public async Task SaveAndSendAnswers(bool closeSurveyHead = false)
        {
            if (isReadonly)
            {
                await _navigator.PopModalAsync();
                return;
            }
            if(closeSurveyHead && !CheckMandatoryAnswers())
            {
                await UserDialogs.Instance.AlertAsync(_catalog.GetValue("ErrorMissingMandatoryQuestion"));
                return;
            }
            // The channel is empty when the context has no such item.
            string channel = (string)_context.GetItem("AppPages.Channel") ?? "";
            AppCore.Interfaces.ConnectivityStatus connectivity = await _localMachine.CheckConnectivity();
            if (connectivity == AppCore.Interfaces.ConnectivityStatus.NotConnected)
            {
                // When offline, confirming calls this method again, and it keeps asking until a
                // connection exists or the user chooses to exit.
                if (await UserDialogs.Instance.ConfirmAsync(_catalog.GetValue("SurveySaveNoConnection"), _catalog.GetValue("SurveySaveNoConnectionTitle"), _catalog.GetValue("SurveySaveRiprova"), _catalog.GetValue("SurveySaveEsci")))
                    await SaveAndSendAnswers(closeSurveyHead);
            }
            else
            {
                using (var dlg = UserDialogs.Instance.Loading())
                {
                    var moduleId = _page.Payload["moduleId"].ToString();
                    var endpointUrl = $"survey_answer/save/{moduleId}/{surveyHead?.Id}";

                    // Example: lead e7 and channel app give ?leadContactEventId=e7&channel=app.
                    // Without a lead, only the channel parameter is added.
                    if (!string.IsNullOrEmpty(leadContactEventId))
                        endpointUrl += $"?leadContactEventId={leadContactEventId}&channel={channel}";
                    else
                        endpointUrl += $"?channel={channel}";

                    // Posts only session answers, wrapped in an object under the key RawData.
                    var res = await _rest.Post(endpointUrl, new { RawData = _userAnswers.Values.ToArray() });

                    string error = null;

                    // The head is closed only after a successful post, and only when the head has
                    // an id. A failure here marks the result unsuccessful and keeps the exception
                    // message.
                    if (res.Success && closeSurveyHead)
                    {
                        try
                        {
                            var _evt = surveyHead?.SurveyId;
                            var _mod = surveyHead?.Id;

                            if (!String.IsNullOrEmpty(_mod))
                                await _context.ResolveModule<SurveyHeadModule>().CloseSurveyHead(_evt, _mod);
                        }
                        catch (Exception exc)
                        {
                            error = exc.Message;
                            res.Success = false;
                        }
                    }

                    // Picks the error to show in this order: the close failure message, then the
                    // first entry of errors in the response body, then its message field, then the
                    // catalog text SurveySaveError.
                    if (!res.Success)
                    {
                        if (error == null)
                        {
                            // Try to parse the error message titled Errors in the payload of the result
                            try
                            {
                                var errors = res?.AsJToken()?["errors"];
                                error = errors?.FirstOrDefault()?.ToString() ?? res?.AsJToken()?["message"]?.ToString();
                            }
                            catch
                            {
                            }
                        }
                        await UserDialogs.Instance.AlertAsync($"{ error ?? _catalog.GetValue("SurveySaveError") }");
                        return;
                    }
                    else
                    {
                        // On success, a confirmation appears only when the head was closed. The
                        // modal is then popped, and the people page opens on the original
                        // navigator if one is configured and no earlier answers were loaded.
                        if (closeSurveyHead)
                            await UserDialogs.Instance.AlertAsync(_catalog.GetValue("SurveySaveCorrect"));
                        await _navigator.PopModalAsync();
                        deinit();

                        if (!string.IsNullOrWhiteSpace(userPresencePeoplePageId)
                            && navigateToPeople)
                        {
                            await pages.NavigatePage(userPresencePeoplePageId, baseNavigator);
                        }
                    }
                    
                }
            }
        }

        internal async Task ShareSurveyReportPdf()
        {
            // This url is built before CanExportPdf is checked, so a missing head gives an empty id. Because
            // CanExportPdf requires status 0, export is only meaningful when a head exists.
            var url = $"export/survey/{ _page.CorrelationId }/pdf/{surveyHead?.Id}";

            // The share step needs both a stream and a file name. Otherwise the user sees a server
            // error alert.
            if (CanExportPdf)
            {
                using (var dlg = UserDialogs.Instance.Loading())
                {
                    var (stream, fileName) = await _context.ResolveModule<HttpClientModule>().GetFileStreamAsync(url);

                    if (stream != null && !string.IsNullOrWhiteSpace(fileName))
                    {
                        await Container.Default.Resolve<Interfaces.IUserCommand>().SaveAndShareFileAsync(stream, fileName);
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync(_catalog.GetValue("SurveyExportServerError"));
                    }
                }
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(_catalog.GetValue("SurveyExportTemplateNotFound"));
            }
        }
    }
}
