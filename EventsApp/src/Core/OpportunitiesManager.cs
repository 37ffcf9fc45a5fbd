/*
 * Runs a questionnaire for a project one question at a time, then sends the answers to the server
 * and builds a PDF of them. It fetches a sheet of numbered questions, shows each one through a
 * view model picked by the question's type, and collects answers keyed by chapter GUID. A new
 * project is sent with a POST, and a project that already has answers is sent with a PUT. Ticked
 * answers unlock chapters of later questions through the shared _pkAnswers list:
 * NavigateToQuestion filters against it, Save grows it and NavigateToPrevQuestion shrinks it.
 * RequestOpportunity must run first, since it loads the sheet, builds the answers and sets the
 * position before it pushes question 1. Passing showPdf instead renders a stored project's PDF at
 * once, and saving or showing the PDF needs storage permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppCore.Interfaces;
using Nostromo.Interfaces;
using Newtonsoft.Json;
using System.Threading.Tasks;
using EventsWS;
using Acr.UserDialogs;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Nostromo;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using Nostromo.Navigation;
using EventsApp.Core.Services.Interfaces;
using AppCore;
using AppCore.DeferredAppContentModule;

namespace EventsApp.Core
{
    public class OpportunitiesManager
    {
        /// <summary>
        /// Holds the stored sheet and answers used when showing a PDF, and the correlation id that
        /// the PUT and DELETE calls use.
        /// </summary>
        private ProjectModel _project;
        /// <summary>
        /// Optional callback, run after a successful delete and before the modal is popped.
        /// </summary>
        private Func<Task> _onDeleteOpportunity;
        /// <summary>
        /// One answer per chapter GUID: a bool for checks, a string for text, and a
        /// List&lt;string&gt; of paths for pictures when read for the PDF. Going back sets answers
        /// to null unless they hold a dictionary.
        /// </summary>
        private Dictionary<string, object> _answers;
        private ProjectSheet _opportunity;
        /// <summary>
        /// Id of the question on screen, kept as text and converted with Convert.ToInt32 when
        /// stepping. createAnswersDict sets it to "1".
        /// </summary>
        private string currentQuestion;
        /// <summary>
        /// Keys that unlock later chapters: a chapter's Pk once its box is ticked, or a
        /// "&lt;questionId&gt;_*" marker added when a question is saved with nothing ticked.
        /// </summary>
        private IList<string> _pkAnswers;
        /// <summary>
        /// Created on first use in GetAnswersJsonString and shared with the helpers it calls, which
        /// expect it to be set.
        /// </summary>
        private JsonSerializer camelCaseSerializer = null;

        public IRestAppModule RestClient { get; }
        public IAppCoreContext Context { get; set; }
        private DeferredAppContentModule Content { get; set; }
        private IFilePicker FilePicker { get; set; }
        public IPageNavigator Navigator { get; set; }
        public IAppCatalog Catalog { get; set; }
        public string CompanyId { get; }
        public string ProjectSubjectCompany { get; }
        public string ProjectSubjectName { get; }
        public string ProjectCreatorCompany { get; }
        public string ProjectCreatorEmail { get; private set; }
        public string ProjectTitle { get; }
        public string LeadEvent { get; }
        public string BusinessCardId { get; }
        /// <summary>
        /// True when the project arrived with answers. It switches saving to PUT and stops
        /// createAnswersDict from replacing those answers.
        /// </summary>
        public bool EditOpportunity { get; set; }

        public OpportunitiesManager(string companyId, string leadEvent, IAppCatalog catalog, IAppCoreContext context, IRestAppModule restClient, IPageNavigator navigator,
            DeferredAppContentModule content, IFilePicker filePicker, ProjectModel project, bool showPdf = false, Func<Task> onDeleteOpportunity = null)
        {
            Context = context;
            LeadEvent = leadEvent;
            CompanyId = companyId;
            Navigator = navigator;
            _project = project;
            ProjectSubjectCompany = project.ProjectSubjectCompany;
            ProjectSubjectName = project.ProjectSubjectName;
            ProjectCreatorCompany = project.ProjectCreatorCompany;
            ProjectCreatorEmail = project.ProjectCreatorEmail;
            ProjectTitle = project.Title;
            BusinessCardId = project.Businesscard;
            RestClient = restClient;
            Catalog = catalog;
            Content = content;
            FilePicker = filePicker;
            _onDeleteOpportunity = onDeleteOpportunity;
            // InitPdfToShow is not awaited: it runs up to its first await, and then the
            // constructor carries on.
            if (showPdf)
            {
                InitPdfToShow();
            }

            // A null or empty Answers dictionary leaves this as a new opportunity.
            if (_project.Answers?.Any() ?? false)
            {
                _answers = _project.Answers;
                EditOpportunity = true;
            }
        }

        public Dictionary<string, object> Answers => _answers;

        /// <summary>
        /// Steps one question forward unless first is set; in that case the "1" set by
        /// createAnswersDict is shown as is, in a new modal. A navigator passed in replaces the
        /// stored one for this and all later navigation.
        /// </summary>
        public async Task NavigateToNextQuestion(IPageNavigator navigator = null, bool first = false)
        {
            if (navigator != null)
            {
                Navigator = navigator;
            }
            if (!first)
            {
                currentQuestion = (Convert.ToInt32(currentQuestion) + 1).ToString();
            }
            await NavigateToQuestion(first);
        }

        public async Task NavigateToPrevQuestion(IPageNavigator navigator = null)
        {
            if (navigator != null)
            {
                Navigator = navigator;
            }

            // Example: going back from question 3 gives prevQuestion 2.
            var prevQuestion = Convert.ToInt32(currentQuestion) - 1;
            currentQuestion = (prevQuestion).ToString();

            var sheetLength = _opportunity.Fields.Count();
            // Continuing the example with five questions, i runs from 3 to 5. Answers of questions
            // 3, 4 and 5 are cleared, and unlock entries whose text before the first underscore is
            // 2, 3 or 4 are dropped, "2_*" among them. What question 2 gets again then decides
            // what question 3 shows.
            for (int i = prevQuestion + 1; i <= sheetLength; i++)
            {
                // An answer key belongs to the question named by the text before its first
                // underscore.
                var questionAnswersToReset = _answers.Keys.Where(k => k.Split('_')[0] == i.ToString()).ToList();
                foreach (var answerKey in questionAnswersToReset)
                {
                    // Answers holding a dictionary are left as they are.
                    if (!(_answers[answerKey] is Dictionary<string, object>))
                    {
                        _answers[answerKey] = null;
                    }
                }
                _pkAnswers = _pkAnswers.Where(a => a.Split('_')[0] != (i - 1).ToString()).ToList();
            }
            await NavigateToQuestion(false);
        }

        private async Task NavigateToQuestion(bool first)
        {
            BaseViewModel model = null;

            // If no field has this id, or its type is none of the three below, model stays null
            // and no navigation takes place.
            var question = _opportunity.Fields.FirstOrDefault(c => c.Id == currentQuestion);
            // Example: with five fields, question "5" is marked last and "1" first, and the view
            // model gets both flags.
            bool isLast = Convert.ToInt32(currentQuestion) == _opportunity.Fields.Count;
            bool isFirst = Convert.ToInt32(currentQuestion) == 1;

            if (question != null)
            {
                // Chapters with no Fk always show; any other chapter shows only once its Fk has
                // been unlocked by a tick saved earlier.
                var nextQuestions = question.Chapter.Where(r => String.IsNullOrEmpty(r.Fk) || _pkAnswers.Contains(r.Fk));

                var chapterId = 0;
                int.TryParse(question.Id, out chapterId);
                // Example: for question "3" the lookup is "2_*". It is present when question 2 was
                // saved with nothing ticked, and then every chapter of question 3 is shown.
                var pkLookUp = $"{chapterId - 1}_*";

                if (_pkAnswers.Contains(pkLookUp))
                {
                    nextQuestions = question.Chapter;
                }

                switch (question.Type)
                {
                    case "check":
                        model = Nostromo.Build.ViewModel<OpportunitiesCheckViewModel>(() => new OpportunitiesCheckViewModel(Context, isFirst, isLast, question.Name, nextQuestions, this));
                        break;
                    case "text":
                        model = Nostromo.Build.ViewModel<OpportunitiesTextViewModel>(() => new OpportunitiesTextViewModel(Context, isFirst, isLast, question.Name, nextQuestions, this));
                        break;
                    case "picture":
                        model = Nostromo.Build.ViewModel<OpportunitiesPhotoViewModel>(() => new OpportunitiesPhotoViewModel(Context, isFirst, isLast, question.Name, nextQuestions, this));
                        break;
                    default:
                        break;
                }
            }

            if (model != null)
            {
                // The first question opens the modal; later questions are shown with
                // SetNewRootAsync rather than by pushing another modal.
                if (first)
                {
                    await Navigator.PushModalAsync(model, animated: false);
                }
                else
                {
                    await Navigator.SetNewRootAsync(model, false);
                }
            }
        }

        public async Task CloseOpportunity()
        {
            await Navigator.PopModalAsync(animated: true);
        }

        /// <summary>
        /// Merges one screen's answers into _answers and updates the unlock keys; incoming keys not
        /// already in _answers are ignored. Example: {"2_a": false, "2_b": true}, where chapter
        /// "2_b" has Pk "x", adds no marker but adds "x". If both were false, "2_*" would be added
        /// instead.
        /// </summary>
        public void Save(Dictionary<string, object> answers)
        {
            // Flags whether any of the incoming answers is a checkbox that is now ticked. The test
            // reads the incoming value's type, as a stored answer is null after going back.
            var isAnyAnswerUnChecked = answers.Where(a => answers[a.Key] is bool && (bool)answers[a.Key]).Any();

            if (!isAnyAnswerUnChecked)
            {
                // Only the first incoming key's prefix makes the marker; an empty dictionary
                // yields null and adds nothing.
                var fieldAsPk = answers.Select(a => a.Key.Split('_')[0] + "_*").FirstOrDefault();

                if (!string.IsNullOrEmpty(fieldAsPk) && !_pkAnswers.Contains(fieldAsPk))
                {
                    _pkAnswers.Add(fieldAsPk);
                }


            }
            foreach (var item in answers)
            {
                if (_answers.ContainsKey(item.Key))
                {
                    _answers[item.Key] = item.Value;
                    if (_answers[item.Key] is bool && (bool) _answers[item.Key])
                    {
                        // The question is found by the key's prefix and the chapter by its full
                        // GUID; a non-empty Pk unlocks chapters with that Fk in later questions.
                        var pk = _opportunity.Fields.FirstOrDefault(d => d.Id == item.Key.Split('_')[0]).Chapter.FirstOrDefault(r => r.Guid == item.Key).Pk;
                        if (!string.IsNullOrEmpty(pk) && !_pkAnswers.Contains(pk))
                        {
                            _pkAnswers.Add(pk);
                        }
                    }                  
                }
            }
        }

        /// <summary>
        /// The loading indicator stays up for the whole sequence, dialogs included, until the using
        /// block ends.
        /// </summary>
        public async Task SaveDataAndExit()
        {
            using (UserDialogs.Instance.Loading())
            {
                var project = await SendProjectAnswers(_answers, CompanyId, LeadEvent, BusinessCardId, _opportunity.CorrelationId);

                if (project != null)
                {
                    // The creator email from the server replaces the local one, so the PDF's
                    // "FilledBy" line uses it.
                    ProjectCreatorEmail = project.ProjectCreatorEmail;

                    // A null name means storage permission was refused and no PDF was made; the
                    // modal closes in both cases.
                    var pdfName = await GenerateAndShowPdf();
                    await Navigator.PopModalAsync(animated: true);

                    if (!string.IsNullOrEmpty(pdfName))
                    {
                        bool res = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("DataSavedSendConfirm"), null, Catalog.GetValue("Ok"), Catalog.GetValue("Cancel"));

                        if (res)
                        {
                            FilePicker.OpenFileInModal(pdfName);
                        }
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue("StoragePermissionDenied"));
                    }
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("BusinessCardError"));
                }
            }
        }

        public async Task DeleteAndExit()
        {
            // The indicator is disposed straight after the call, before the callback and dialogs
            // run.
            var load = UserDialogs.Instance.Loading();
            var res = await DeleteProjectAnswers(_project.CorrelationId);
            load.Dispose();

            if (res)
            {
                if (_onDeleteOpportunity != null)
                {
                    await _onDeleteOpportunity();
                }
                await Navigator.PopModalAsync(animated: true);
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("DeleteOpportunity"));
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("DeleteOpportunityError"));
            }
        }

        /// <summary>
        /// Returns the Success flag of the DELETE response; the initial false is overwritten by the
        /// call's result.
        /// </summary>
        private async Task<bool> DeleteProjectAnswers(string correlationId)
        {
            var endpoint = "/project/" + correlationId + "?wrap=1";
            RestResponse response = new RestResponse() { Success = false };

            response = await RestClient.Delete(endpoint);
            var c = response.ContentAs<RestResponse>();

            return response.Success;
        }

        /// <summary>
        /// Builds the PDF content as a JSON array. First come up to four "text" header cells
        /// (title, filled-by email, subject name, subject company), each only when non-empty and in
        /// that order. Then comes one "section" cell per question, holding its answer cells.
        /// </summary>
        private string GetAnswersJsonString()
        {
            var infoToSerialize = new List<JObject>();

            if (camelCaseSerializer == null)
            {
                // Property names come out camelCase, so CellType is written as cellType.
                camelCaseSerializer = new JsonSerializer { ContractResolver = new CamelCasePropertyNamesContractResolver()};
            }

            if (!string.IsNullOrEmpty(ProjectTitle))
            {
                infoToSerialize.Add(GetProjectHeaderInfoForText(Catalog.GetValue("Title") + ": " + ProjectTitle));
            }

            if (!string.IsNullOrEmpty(ProjectCreatorEmail))
            {
                infoToSerialize.Add(GetProjectHeaderInfoForText(Catalog.GetValue("FilledBy") + ": " + ProjectCreatorEmail));
            }

            if (!string.IsNullOrEmpty(ProjectSubjectName))
            {
                infoToSerialize.Add(GetProjectHeaderInfoForText("Name: " + ProjectSubjectName));
            }

            if (!string.IsNullOrEmpty(ProjectSubjectCompany))
            {
                infoToSerialize.Add(GetProjectHeaderInfoForText("Company: " + ProjectSubjectCompany));
            }

            foreach (var section in _opportunity.Fields)
            {
                var sectionModel = new LeadSectionAnswerModel
                {
                    Title = section.Name,
                    CellType = "section",
                    Cells = GetJObjectFromChapter(section.Chapter)
                };

                infoToSerialize.Add(JObject.FromObject(sectionModel, camelCaseSerializer));
            }

            // The elements are already JObjects with camelCase names, so the default serializer
            // writes them as they are.
            return JsonConvert.SerializeObject(infoToSerialize);
        }

        private JObject GetProjectHeaderInfoForText(string projectInfo)
        {
            LeadProjectAnswerModel model = new LeadProjectAnswerModel
            {
                Value = projectInfo,
                CellType = "text"
            };

            return JObject.FromObject(model, camelCaseSerializer);
        }

        /// <summary>
        /// Maps one question's chapters to answer cells by looking up each chapter's GUID in
        /// _answers. Pictures give one untitled "image" cell per path, and types other than
        /// picture, text and check give nothing.
        /// </summary>
        private List<JObject> GetJObjectFromChapter(List<FieldElement> chapters)
        {
            var chapterList = new List<JObject>();

            foreach (var chapter in chapters)
            {
                var chapterModel = new LeadProjectAnswerModel
                {
                    Title = chapter.Name,
                    CellType = chapter.Type,                   
                };

                switch (chapter.Type)
                {
                    case "picture":
                        // A value that is not a List<string>, such as stored JSON text not yet
                        // converted, gives null and so no image cells.
                        var paths = _answers.FirstOrDefault(k => k.Key.Equals(chapter.Guid)).Value as List<string>;
                        if (paths?.Any() ?? false)
                        {
                            foreach (var path in paths)
                            {
                                var photoModel = new LeadProjectAnswerModel
                                {
                                    CellType = "image",
                                    Value = path
                                };
                                chapterList.Add(JObject.FromObject(photoModel, camelCaseSerializer));
                            }
                        }
                        break;

                    case "text":
                        // A missing text answer (cleared by going back) reads as empty. Empty text
                        // is left out of the PDF.
                        var text = _answers.FirstOrDefault(k => k.Key.Equals(chapter.Guid)).Value?.ToString();
                        if (!string.IsNullOrEmpty(text))
                        {
                            chapterModel.Value = text;
                            chapterList.Add(JObject.FromObject(chapterModel, camelCaseSerializer));
                        }
                        break;

                    case "check":
                        // Only ticked checkboxes appear in the PDF, as a titled cell with no
                        // value; a missing answer (cleared by going back) reads as not ticked.
                        var check = bool.Parse(_answers.FirstOrDefault(k => k.Key.Equals(chapter.Guid)).Value?.ToString() ?? bool.FalseString);
                        if (check)
                        {
                            chapterList.Add(JObject.FromObject(chapterModel, camelCaseSerializer));
                        }
                        break;

                    default:
                        break;
                }
            }

            return chapterList;
        }

        /// <summary>
        /// Sends the answers with the sheet's correlation id as ProjectId. When editing, a
        /// pre-serialized string is PUT to the project's own correlation id; otherwise the request
        /// object is POSTed. The body is read back as a ProjectModel, and SaveDataAndExit treats
        /// null as failure.
        /// </summary>
        public async Task<ProjectModel> SendProjectAnswers(Dictionary<string, object> answers, string companyId, string leadEvent, string cardId, string projectId)
        {
            var endpoint = "/project/" + companyId + "/" + leadEvent;
            var request = new CreateProjectRequest { BusinessCardId = cardId, ProjectId = projectId, Answers = answers };
            RestResponse response;

            if (EditOpportunity)
            {
                response = await RestClient.Put($"{endpoint}/{_project.CorrelationId}", JsonConvert.SerializeObject(request));
            }
            else
            {
                response = await RestClient.Post(endpoint, request);
            }
            ProjectModel project = response.ContentAs<ProjectModel>();

            return project;
        }

        /// <summary>
        /// Loads the sheet for this company and event; on success it prepares the answers and
        /// pushes question 1. A failed response clears the sheet and answers, and the method
        /// returns true only when a sheet was read.
        /// </summary>
        public async Task<bool> RequestOpportunity()
        {
            var res = false;
            var endpoint = $"/projectsheet/{CompanyId}/{LeadEvent} ";
            var response = await RestClient.Get(endpoint);

            if (response.Success)
            {
                _opportunity = response.ContentAs<ProjectSheet>();
                res = _opportunity != null;
                if (res)
                {
                    createAnswersDict();
                    await NavigateToNextQuestion(null, true);
                }
            }
            else
            {
                res = false;
                resetOpportunity();
            }

            return res;
        }

        /// <summary>
        /// A new project gets a default for every chapter: false for checks, null for pictures and
        /// empty text otherwise. A GUID that appears twice makes Dictionary.Add throw.
        /// </summary>
        private void createAnswersDict()
        {
            if (!EditOpportunity)
            {
                _answers = new Dictionary<string, object>();
                foreach (var section in _opportunity.Fields)
                {
                    foreach (var chapter in section.Chapter)
                    {
                        if (chapter.Type == "check")
                        {
                            _answers.Add(chapter.Guid, false);
                        }
                        else if (chapter.Type == "picture")
                        {
                            _answers.Add(chapter.Guid, null);
                        }
                        else
                        {
                            _answers.Add(chapter.Guid, string.Empty);
                        }
                    }
                }
            }

            // Unlock keys and position are reset in both cases, so an edited project also starts
            // at question 1 with no chapters unlocked.
            _pkAnswers = new List<string>();
            currentQuestion = "1";
        }

        private void resetOpportunity()
        {
            _opportunity = null;
            _answers = null;
        }

        /// <summary>
        /// Renders a stored project's PDF without showing any questions, from the sheet and answers
        /// kept in the project.
        /// </summary>
        private async void InitPdfToShow()
        {
            _opportunity = _project.ProjectSheetQuestions;
            _answers = null;
            _answers = _project.Answers;

            var photos = _opportunity.Fields.SelectMany(o => o.Chapter.Where(c => c.Type.Equals("picture")).Select(i => i.Guid));

            if (photos != null)
            {
                foreach (var photo in photos)
                {
                    try
                    {
                        // Stored picture answers may be JSON text; they are parsed into
                        // List<string> so GetJObjectFromChapter finds the paths. A missing key or
                        // a value that won't parse is skipped, and that picture then shows no
                        // images.
                        if (!(_answers[photo] is List<string>))
                        {
                            var p = JsonConvert.DeserializeObject<List<string>>(_answers[photo].ToString());
                            _answers[photo] = p;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            var pdfName = await GenerateAndShowPdf();
            FilePicker.OpenFileInModal(pdfName);
        }

        /// <summary>
        /// Returns true only if storage access ends up granted. It checks first and asks only when
        /// access is not granted, showing the rationale alert beforehand when the platform says to.
        /// Any exception is written to the console and counts as refused.
        /// </summary>
        private async Task<bool> AskForPermission()
        {
            try
            {
                PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);

                if (status != PermissionStatus.Granted)
                {
                    var shouldAskForStoragePermission = await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage);
                    if (shouldAskForStoragePermission)
                    {
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue("StoragePermission"), null, Catalog.GetValue("Ok"));
                    }

                    var permissionResult = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
                    // Without a storage entry in the result, the earlier status (not granted)
                    // stands and the method returns false.
                    if (permissionResult.ContainsKey(Permission.Storage))
                    {
                        status = permissionResult[Permission.Storage];
                    }
                }

                if (status == PermissionStatus.Granted)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds and saves the PDF and returns its file name for the caller to open; it returns
        /// null without building anything if permission is refused.
        /// </summary>
        private async Task<string> GenerateAndShowPdf()
        {
            if (await AskForPermission())
            {
                var json = GetAnswersJsonString();
                OpportunitiesPdf OpportunityPdf = new OpportunitiesPdf(Content);
                await OpportunityPdf.GeneratePdf(json);
                // Example: creator company "A", subject company "B" and subject name "C" give
                // "A_B_C_", then the UTC timestamp, then ".pdf".
                var pdfName = ProjectCreatorCompany + "_" + ProjectSubjectCompany + "_" + ProjectSubjectName + "_" + DateTime.UtcNow.ToString("yyyyMMddhhmmss") + ".pdf";
                OpportunityPdf.SavePdf(pdfName);

                return pdfName;
            }

            return null;
        }
    }
}
