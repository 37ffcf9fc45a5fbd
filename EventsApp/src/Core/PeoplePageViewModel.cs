/*
 * Shows a searchable list of the people in one or more groups, set up by the page payload, with an
 * optional filter by answers to survey questions. The constructor reads the survey settings. Load
 * builds the commands and the map from each question to its answers. The first Appearing after
 * Load fetches the header image, loads every person into _allItems and fills Source. Text search
 * and answer filtering both rebuild Source from _allItems, so _allItems stays the full list and
 * Source is only a filtered view of it. Load must run before Appearing, because OpenProfileCommand
 * is handed to the people loader.
 */
using AppCore;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using EventsApp.Core.Interfaces;
using EventsWS.Models;
using MvvmHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nostromo;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using AppPagesModule;

namespace EventsApp.Core
{
    public class PeoplePageViewModel : BaseSearchViewModel
    {

        #region Properties
        /// <summary>
        /// People and Content are not assigned in this class and must be set before Appearing,
        /// which calls both.
        /// </summary>
        public PeopleModule People { get; set; }
        public AppCore.DeferredAppContentModule.DeferredAppContentModule Content { get; set; }



        /// <summary>
        /// Bound list that TextChanged and FilterByAnswers refill in place with ReplaceRange.
        /// </summary>
        private ExtraObservableCollection<PersonCellModel> _source = new ExtraObservableCollection<PersonCellModel>();
        public ExtraObservableCollection<PersonCellModel> Source
        {
            get => _source;
            set => this.RaiseAndSetIfChanged(ref _source, value);
        }


        private string _headerImage;
        public string HeaderImage
        {
            get => _headerImage;
            set
            {
                this.RaiseAndSetIfChanged(ref _headerImage, value);
                // HeaderImageVisible is computed, so it gets no notification of its own unless it
                // is raised here.
                this.RaisePropertyChanged(nameof(HeaderImageVisible));
            }
        }

        private string surveyButtonText;
        public string SurveyButtonText
        {
            get => surveyButtonText;
            set => this.RaiseAndSetIfChanged(ref surveyButtonText, value);
        }

        private bool showSurveyAnswersFilter;
        public bool ShowSurveyAnswersFilter
        {
            get => showSurveyAnswersFilter;
            set => this.RaiseAndSetIfChanged(ref showSurveyAnswersFilter, value);
        }

        private bool questionSearchVisible;
        public bool QuestionSearchVisible
        {
            get => questionSearchVisible;
            set => this.RaiseAndSetIfChanged(ref questionSearchVisible, value);
        }

        private bool showEditSurveyButton;
        public bool ShowEditSurveyButton
        {
            get => showEditSurveyButton;
            set => this.RaiseAndSetIfChanged(ref showEditSurveyButton, value);
        }


        /// <summary>
        /// False when GetImageContent could not provide a local file, because it then returns an
        /// empty string.
        /// </summary>
        public bool HeaderImageVisible => !string.IsNullOrWhiteSpace(HeaderImage);


        /// <summary>
        /// Filled in Load from the question keys, and left null when the payload has no questions.
        /// </summary>
        public List<string> QuestionTitles { get; set; }



        /// <summary>
        /// Selected answer texts joined, each followed by "; ". For example, picking "Yes" and then
        /// "No" gives "Yes; No; ". An empty string means no answer filter is active.
        /// </summary>
        private string selectedAnswersFilter;
        public string SelectedAnswersFilter
        {
            get => selectedAnswersFilter;
            set => this.RaiseAndSetIfChanged(ref selectedAnswersFilter, value);
        }

        /// <summary>
        /// Key into QuestionsAnswers set by UpdateCurrentAnswers and matched against each person's
        /// survey answers in FilterByAnswers.
        /// </summary>
        private string currentQuestion;
        /// <summary>
        /// Read in Appearing from the optional "fields" payload entry and passed to
        /// ProfileViewModel; it stays null when that entry is missing or cannot be read.
        /// </summary>
        private string[] _fields;
        private ExtraObservableCollection<AnswerFilterModel> currentAnswers = new ExtraObservableCollection<AnswerFilterModel>();
        public ExtraObservableCollection<AnswerFilterModel> CurrentAnswers
        {
            get => currentAnswers;
            set => this.RaiseAndSetIfChanged(ref currentAnswers, value);
        }

        private AppPage _page;
        /// <summary>
        /// Full, unfiltered list of people; every filter starts again from this list.
        /// </summary>
        private List<PersonCellModel> _allItems = new List<PersonCellModel>();
        /// <summary>
        /// Used both as the navigation target for editing the survey and as an argument for loading
        /// people and profiles.
        /// </summary>
        private string userPresenceSurvey;
        #endregion

        #region Commands
        public ICommand OpenProfileCommand { get; set; }
        public ICommand EditUserPresenceSurveyCommand { get; set; }
        public ICommand QuestionSearchCommand { get; set; }
        #endregion

        /// <summary>
        /// Maps each question to its answer models; it stays null when the payload has no
        /// "questAnswersDic".
        /// </summary>
        public Dictionary<string, List<AnswerFilterModel>> QuestionsAnswers;
        public PeoplePageViewModel(IAppCoreContext context, AppPage page) : base(context)
        {
            _page = page;

            userPresenceSurvey = page.Payload["userPresenceSurvey"]?.ToString();
            SurveyButtonText = page.Payload["buttonEditSurveyText"]?.ToString();

            // A blank survey value hides the answers filter, and a blank button text hides the
            // edit button.
            ShowSurveyAnswersFilter = !string.IsNullOrWhiteSpace(userPresenceSurvey);
            ShowEditSurveyButton = !string.IsNullOrWhiteSpace(SurveyButtonText);

            // Starting from an empty string lets SelectUnselectAnswers call Contains and +=
            // without a null check.
            SelectedAnswersFilter = "";
        }

        /// <summary>
        /// Set by Load and cleared by the first Appearing, so data loads once per Load even when
        /// the page shows again.
        /// </summary>
        private bool first;
        public override void Load()
        {
            base.Load();
            first = true;
            Title = _page.Title;

            // Created here so that the command already exists when Appearing passes it to
            // GetPeopleInGroup for the cells.
            OpenProfileCommand = ReactiveCommand.CreateFromTask<string>(pId => OpenProfile(pId));

            EditUserPresenceSurveyCommand = ReactiveCommand.CreateFromTask(() => EditUserPresenceSurvey());

            QuestionSearchCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                ShowHideQuestionsFilter();
            });

            string questionsAnswersJSON = _page.Payload["questAnswersDic"]?.ToString();

            if (!string.IsNullOrWhiteSpace(questionsAnswersJSON))
            {
                QuestionsAnswers = new Dictionary<string, List<AnswerFilterModel>>();
                // The payload holds a JSON object of question to answer texts, e.g.
                // {"Role":["Speaker","Guest"]} becomes "Role" with two AnswerFilterModel entries.
                Dictionary<string, List<string>> questAnswersFromServer = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(questionsAnswersJSON);
                if (questAnswersFromServer.Any())
                {
                    foreach (var item in questAnswersFromServer)
                    {
                        QuestionsAnswers.Add(item.Key, item.Value.Select(a => new AnswerFilterModel() { Text = a }).ToList());
                    }

                    QuestionTitles = new List<string>();
                    QuestionTitles.AddRange(QuestionsAnswers.Keys);
                }
                else
                {
                    // An empty map hides the filter, and QuestionTitles stays null.
                    ShowSurveyAnswersFilter = false;
                }
            }

        }

        /// <summary>
        /// Opens or closes the question filter; closing it clears every selection and goes back to
        /// plain text search.
        /// </summary>
        private void ShowHideQuestionsFilter()
        {
            QuestionSearchVisible = !QuestionSearchVisible;

            if (!QuestionSearchVisible)
            {
                SelectedAnswersFilter = "";
                foreach (var item in CurrentAnswers)
                    item.IsSelected = false;

                TextChanged(SearchText);
            }
        }

        public override async Task Appearing()
        {
            await base.Appearing();

            if (first)
            {
                first = false;

                // The loading indicator stays up until the using block ends, covering the image
                // fetch and the people load.
                using (Acr.UserDialogs.UserDialogs.Instance.Loading())
                {
                    // A missing "headerImage" turns into an empty key, which makes GetImageContent
                    // return an empty string and hides the header.
                    var header = await GetImageContent(((JToken)_page.Payload).Value<string>("headerImage") ?? "");
                    HeaderImage = header;

                    var groupId = _page.Payload["groupId"].ToObject<string[]>() ?? new string[] { };
                    _allItems = (await People.GetPeopleInGroup(groupId, OpenProfileCommand, userPresenceSurvey)).ToList();

                    // An empty search matches everyone, because every string contains "".
                    TextChanged("");

                    // "fields" is optional; any failure here leaves _fields unchanged.
                    try
                    {
                        var fields = _page.Payload["fields"].Value<JArray>();
                        _fields = fields.ToObject<string[]>();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task EditUserPresenceSurvey()
        {
            await Pages.NavigatePage(userPresenceSurvey, Navigator);
        }

        bool _isBusy;
        /// <summary>
        /// _isBusy drops taps while a push is running, and the 200 ms delay keeps it set a little
        /// longer so repeated taps just after the push are dropped too.
        /// </summary>
        private async Task OpenProfile(string personCorrelationID)
        {
            if (!_isBusy)
            {
                try
                {
                    _isBusy = true;
                    await Navigator.PushAsync(Build.ViewModel<ProfileViewModel>(() => new ProfileViewModel(Context, personCorrelationID, _fields, userPresenceSurvey)));
                    await Task.Delay(200);
                }
                finally
                {
                    _isBusy = false;
                }
            }
        }

        /// <summary>
        /// Fetches the file at display width and returns its local path, or an empty string when
        /// the key is empty or the fetch left no local copy.
        /// </summary>
        private async Task<string> GetImageContent(string fileKey)
        {
            if (!string.IsNullOrEmpty(fileKey))
            {
                await Content.FetchForSize(new string[] { fileKey }, Measures.DisplayWidth_Pixel);
                var hasLocal = Content.IsFetchedForSize(fileKey, Measures.DisplayWidth_Pixel);
                if (!hasLocal)
                    return string.Empty;


                return Content.GetLocalPathForSize(fileKey, Measures.DisplayWidth_Pixel);
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches the text, ignoring case, against name, company, language and market joined
        /// together. Because it rebuilds Source from all people, any answer filter in effect is
        /// dropped.
        /// </summary>
        public override void TextChanged(string t)
        {
            Source.ReplaceRange(_allItems.Where(p => (p.FullName + (p.Person.Company ?? "") + (p.Person.Language ?? "") + (p.Person.ReferenceMarket ?? "")).ToLower().Contains(t.ToLower())));
        }

        /// <summary>
        /// question must be a key of QuestionsAnswers. Switching question clears the answer filter
        /// and goes back to text search.
        /// </summary>
        public void UpdateCurrentAnswers(string question)
        {
            SelectedAnswersFilter = string.Empty;
            TextChanged(SearchText);

            currentQuestion = question;

            // The answer models are the same objects held in QuestionsAnswers, so they are
            // deselected here; otherwise they would still be selected when this question is picked
            // again.
            foreach (var item in CurrentAnswers)
                item.IsSelected = false;

            CurrentAnswers.Clear();

            CurrentAnswers.ReplaceRange(QuestionsAnswers[question]);
        }

        /// <summary>
        /// Toggles one answer. For example, picking "Yes" once adds "Yes; ", and picking it again
        /// removes it, which empties the filter and goes back to text search.
        /// </summary>
        public void SelectUnselectAnswers(AnswerFilterModel answer)
        {
            var separatortext = answer.Text + "; ";

            if (SelectedAnswersFilter.Contains(answer.Text))
            {
                CurrentAnswers.FirstOrDefault(an => an.Text.Equals(answer.Text, StringComparison.OrdinalIgnoreCase)).IsSelected = false;
                SelectedAnswersFilter = SelectedAnswersFilter.Replace(separatortext, string.Empty);
            }
            else
            {
                CurrentAnswers.FirstOrDefault(an => an.Text.Equals(answer.Text, StringComparison.OrdinalIgnoreCase)).IsSelected = true;
                SelectedAnswersFilter += separatortext;
            }

            if(string.IsNullOrEmpty(SelectedAnswersFilter))
            {
                TextChanged(SearchText);
                return;
            }

            FilterByAnswers();
        }

        /// <summary>
        /// Keeps people whose answer to currentQuestion contains every selected answer, after
        /// lower-casing and removing ";". For example, with "speaker" and "guest" selected, the
        /// answer "Speaker;Guest" becomes "speakerguest", so that person is kept.
        /// </summary>
        public void FilterByAnswers()
        {
            var filter = CurrentAnswers.Where(ca => ca.IsSelected).Select(ca => ca.Text.ToLower().Trim())
                .ToList();

            // The Any check comes first, which makes sure the FirstOrDefault inside All finds an
            // answer for currentQuestion.
            var filteredByAnswers = _allItems.Where(p => p.Person.SurveyAnswers?.Any(sa => sa.Question.ToLower().Equals(currentQuestion.ToLower())) == true
                    && filter.All(f => p.Person.SurveyAnswers.FirstOrDefault(sa => sa.Question.ToLower().Equals(currentQuestion.ToLower())).Answer.Replace(";", "").ToLower().Contains(f)));

            // This text search checks only name and company, unlike TextChanged, which also checks
            // language and market.
            filteredByAnswers = filteredByAnswers.Where(p => (p.FullName + (p.Person.Company ?? "")).ToLower().Contains(SearchText.ToLower()));

            Source.ReplaceRange(filteredByAnswers);
        }
    }
}
