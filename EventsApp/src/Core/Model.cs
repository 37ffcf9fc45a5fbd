/*
 * Holds the data classes and reactive cell view models for an events app: calendar entries, chat
 * messages, lead projects and galleries, surveys, people, venues and map pins. The plain classes
 * only carry values between callers, while the ReactiveObject-based models raise change
 * notifications through RaiseAndSetIfChanged so bound views update. PeopleChatModel and
 * PersonCellModel each build a pipeline in their constructor that pairs an identifying key with
 * the cell's Visible flag and fetches an avatar only while the cell is visible, keeping just the
 * newest request. VenueCellModel instead starts a background image fetch when Image is read while
 * empty, and posts the resulting local path back through the UI scheduler.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

using EventsApp.API;
using EventsApp.Entities;
using EventsApp.Core.Interfaces;

using ReactiveUI;

using Xamarin.Forms;
using Xamarin.Forms.Maps;
using System.Reactive.Linq;
using System.Reactive;
using Newtonsoft.Json.Linq;
using System.Linq;
using EventsApp.Data;
using EventsWS;
using Newtonsoft.Json;
using System.Threading.Tasks;
using AppCore.Interfaces;
using AppCore.DeferredAppContentModule;
using System.Reactive.Concurrency;
using System.Net.Http;
using Xamarin.Forms.Internals;
using Globals = EventsApp.Core.Globals;

namespace EventsApp.Core
{
    public class BusinessCardCellModel : BaseCellViewModel
    {
        private DeferredAppContentModule _content;

        public BusinessCardCellModel(DeferredAppContentModule content)
        {
            _content = content;
        }

        public string CorrelationId { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string Company { get; set; }

        public string Email { get; set; }

        public DateTime CreatedOn { get; set; }

        public List<string> InterestedIn { get; set; }

        /// <summary>
        /// Surname comes first, separated by one space; a null part concatenates as empty, so
        /// Surname "Rossi" with a null Name gives "Rossi ".
        /// </summary>
        public String FullName => Surname + " " + Name;

        public bool IsMyContact { get; set; }
    }

    public class CalendarModel
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
    }
    /// <summary>
    /// Pairs two identifiers side by side with no behaviour of its own.
    /// </summary>
    public class CalendarioData
    {
        public string IDEventoModel { get; set; }
        public string IDEventoCalendario { get; set; }
    }
    /// <summary>
    /// Implementing IProgress&lt;float&gt; lets this message be handed directly to a download as
    /// its progress sink, so transfer progress lands in DownloadProgress and reaches the bound
    /// view.
    /// </summary>
    public class ChatMessageModel : ReactiveObject, IProgress<float>
    {
        public string IdMessage { get; set; }
        public AppPagesModule.Message SignlRMessage{ get; set; }

        bool isReceiverMessage;
        /// <summary>
        /// RaiseAndSetIfChanged stores the value and raises PropertyChanged only when it differs
        /// from the current one, so repeated equal assignments cause no view updates; every
        /// property in this class follows that rule.
        /// </summary>
        public bool IsReceiverMessage 
        { 
            get => isReceiverMessage; 
            set
            {
                this.RaiseAndSetIfChanged(ref isReceiverMessage, value);
            }
        }

        ICommand fileCommand;
        public ICommand FileCommand
        {
            get => fileCommand;
            set
            {
                this.RaiseAndSetIfChanged(ref fileCommand, value);
            }
        }

        float downloadProgress;
        public float DownloadProgress
        {
            get => downloadProgress;
            set
            {
                this.RaiseAndSetIfChanged(ref downloadProgress, value);
            }
        }

        /// <summary>
        /// Forwards each report to DownloadProgress, which notifies only on a changed value; no
        /// range is enforced here.
        /// </summary>
        public void Report(float value)
        {
            DownloadProgress = value;
        }
        
        string sender;
        public string Sender {
            get => sender;
            set 
            { 
                this.RaiseAndSetIfChanged(ref sender, value);
            }
        }

        string message;
        public string Message
        {
            get => message;
            set
            {
                this.RaiseAndSetIfChanged(ref message, value);
            }
        }

        DateTime messageDate;
        public DateTime MessageDate { 
            get => messageDate;
            set 
            { 
                this.RaiseAndSetIfChanged(ref messageDate, value); 
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        string fileKey = "";
        public string FileKey {
            get => fileKey;
            set
            {
                this.RaiseAndSetIfChanged(ref fileKey, value);
            }
        }

        ChatState state;
        public ChatState State
        {
            get => state;
            set 
            {
                this.RaiseAndSetIfChanged(ref state, value);
            }
        }

    }

    public class CreateProjectRequest
    {
        public string BusinessCardId { get; set; }
        public string ProjectId { get; set; }
        /// <summary>
        /// Answers are keyed by string with untyped values, so any value type can be placed per
        /// key.
        /// </summary>
        public Dictionary<String, object> Answers { get; set; }
    }
    public class LeadGalleryItem
    {
        public string Name { get; set; }
        public string FileKey { get; set; }
        public string ThumbKey { get; set; }
        public string DirectLink { get; set; }
        public string Tags { get; set; }
    }

    public class GalleryLeadRequest
    {
        public string FileKey { get; set; }
        public string Tags { get; set; }
        public string LeadContactEventId { get; set; }
        public string BusinessCardId { get; set; }
        public bool IsVideo { get; set; }
    }
    
    public class LeadGuestCompany
    {
        public string Name { get; set; }
    }
    
    public class LeadProjectAnswerBaseModel
    {
        public string Title { get; set; }
        public string CellType { get; set; }
    }
    
    /// <summary>
    /// A single answered cell keeps one untyped Value, while the sibling section model keeps its
    /// nested cells as raw JObject instances.
    /// </summary>
    public class LeadProjectAnswerModel : LeadProjectAnswerBaseModel
    {
        public object Value { get; set; }
    }
    public class LeadSectionAnswerModel : LeadProjectAnswerBaseModel
    {
        public List<JObject> Cells { get; set; }
    }
    public class ProjectModel
    {
        public string CorrelationId { get; set; }
        public string User { get; set; }
        public string Businesscard { get; set; }
        public string Company { get; set; }
        public ProjectSheet ProjectSheetQuestions { get; set; }
        public Dictionary<String, object> Answers { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime Created { get; set; }
        public string ProjectCreatorName { get; set; }
        public string ProjectCreatorEmail { get; set; }
        public string ProjectCreatorCompany { get; set; }
        public string ProjectSubjectName { get; set; }
        public string ProjectSubjectCompany { get; set; }
        public string Title { get; set; }
    }
    public class ProjectCreationInfo
    {
        public string BusinessCardId { get; set; }
        public string FilledBy { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Company { get; set; }
    }
    public class LeadProjectListCellViewModel : BaseCellViewModel
    {
        private string _correlationId;
        public string CorrelationId
        {
            get { return _correlationId; }
            set { this.RaiseAndSetIfChanged(ref _correlationId, value); }
        }
        private string _businessCardId;
        public string BusinessCardId
        {
            get { return _businessCardId; }
            set { this.RaiseAndSetIfChanged(ref _businessCardId, value); }
        }
        private string _projectCreatorName;
        public string ProjectCreatorName
        {
            get { return _projectCreatorName; }
            set { this.RaiseAndSetIfChanged(ref _projectCreatorName, value); }
        }
        private string _projectSubjectName;
        private string _user;
        public string User
        {
            get { return _user; }
            set { this.RaiseAndSetIfChanged(ref _user, value); }
        }
        public string ProjectSubjectName
        {
            get { return _projectSubjectName; }
            set { this.RaiseAndSetIfChanged(ref _projectSubjectName, value); }
        }
        private string _projectSubjectCompany;
        public string ProjectSubjectCompany
        {
            get { return _projectSubjectCompany; }
            set { this.RaiseAndSetIfChanged(ref _projectSubjectCompany, value); }
        }

        /// <summary>
        /// Held as a string, so any date formatting happens before the value is assigned.
        /// </summary>
        private string _projectCreationDate;
        public string ProjectCreationDate
        {
            get { return _projectCreationDate; }
            set { this.RaiseAndSetIfChanged(ref _projectCreationDate, value); }
        }
    }

    public class MediaItem
    {
        public string Name { get; set; }
        public string ImageKey { get; set; }
        public string ThumbKey { get; set; }
        public string Link { get; set; }
        public bool IsLocal { get; set; }
        public bool IsVideo { get; set; }
    }

    public class MultiButtonModel : ReactiveObject
    {
        string title;
        public string Title
        { 
            get => title;
            set
            {
                this.RaiseAndSetIfChanged(ref title, value);
            }
        }

        /// <summary>
        /// Seeded from ColorTheme; the getter falls back to the same theme colour when null or
        /// empty is assigned, so a binding never reads an empty colour.
        /// </summary>
        string textColor = ColorTheme.TextColor.ToString();
        public string TextColor 
        {
            get 
            {
                if (string.IsNullOrEmpty(textColor))
                    return ColorTheme.TextColor.ToString();
                return textColor; 
            }

            set
            {
                this.RaiseAndSetIfChanged(ref textColor, value);
            }
        }

        string backgroundColor = ColorTheme.BackgroundColor.ToString();
        public string BackgroundColor
        {
            get 
            {
                if (string.IsNullOrEmpty(backgroundColor))
                    return ColorTheme.BackgroundColor.ToString();
                return backgroundColor; 
            }
            set
            {
                this.RaiseAndSetIfChanged(ref backgroundColor, value);
            }
        }

        /// <summary>
        /// The default keeps its capitals, but the setter stores a lowercased copy: assigning
        /// "Primary-Bold" stores "primary-bold". Assigning an empty string stores it, and the
        /// getter then returns "Primary-Regular".
        /// </summary>
        string font = "Primary-Regular";
        public string FontName 
        { 
            get 
            {
                if (string.IsNullOrEmpty(font))
                    return "Primary-Regular";
                return font; 
            }
            set
            {
                this.RaiseAndSetIfChanged(ref font, value.ToLower());
            }
        }

        string hAlignment;
        public string HAlignment 
        { 
            get => hAlignment;
            set
            {
                this.RaiseAndSetIfChanged(ref hAlignment, value);
            }
        }

        string vAlignment;
        public string VAlignment 
        { 
            get => vAlignment;
            set
            {
                this.RaiseAndSetIfChanged(ref vAlignment, value);
            }
        }

        /// <summary>
        /// Defaults to 14 until a caller sets another size.
        /// </summary>
        float fontSize = 14f;
        public float FontSize 
        { 
            get => fontSize;
            set
            {
                this.RaiseAndSetIfChanged(ref fontSize, value);
            }
        }

        string imageSource;
        public string ImageSource
        {
            get => imageSource;
            set
            {
                this.RaiseAndSetIfChanged(ref imageSource, value);
            }
        }

        bool showOverlay;
        public bool ShowOverlay
        {
            get => showOverlay;
            set
            {
                this.RaiseAndSetIfChanged(ref showOverlay, value);
            }
        }

        public ICommand TapCommand { get; set; }
    }
    
    public class PeopleChatModel : LifeCycleCellViewModel
    {
        EventsApp.API.AvatarManagerModule avatars;

        public PeopleChatModel(EventsApp.API.AvatarManagerModule avatars)
        {
            this.avatars = avatars;

            // Trace: a non-empty AvatarFileKey passes the filter, and CombineLatest pairs it with
            // Visible, yielding the key when visible and "" when not. Select turns a key into a
            // fetch observable and "" into Never. Switch drops the previous inner subscription on
            // each new one, so hiding the cell abandons a pending fetch and showing it again
            // requests anew. Whatever the active fetch emits is assigned to Avatar. Nothing flows
            // until a non-empty key has been set.
            this.WhenAnyValue(x => x.AvatarFileKey)
                .Where(cid => !string.IsNullOrEmpty(cid))
                .CombineLatest(this.WhenAnyValue(x => x.Visible), (cid, visible) => visible ? cid : "")
                .Select(cid => (!string.IsNullOrEmpty(cid)) ? GetProfileImageAsync(cid) : Observable.Never<string>())
                .Switch()
                .BindTo(this, x => x.Avatar);
        }

        /// <summary>
        /// Once avatar holds a real path, this returns Observable.Never with that value only as a
        /// type witness; it emits nothing, so Avatar is not reassigned. Otherwise the avatar
        /// manager is asked for the image at Globals.AvatarRequestSize.
        /// </summary>
        public IObservable<string> GetProfileImageAsync(string uid)
        {
            if (avatar != "profile_placeholder.png" && !string.IsNullOrEmpty(avatar))
                return Observable.Never(avatar);  // if already set, never do anything again (for now)

            // default, return observable
            return this.avatars.GetAvatar(uid, Globals.AvatarRequestSize);
        }

        string avatarFileKey;
        public string AvatarFileKey
        {
            get => avatarFileKey;
            set
            {
                //we need to load the image again
                avatar = null;
                this.RaiseAndSetIfChanged(ref avatarFileKey, value);
            }
        }

        public string ChatId { get; set; }
        public string CorrelationId { get; set; }

        private string name;
        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        string company;
        public string Company
        {
            get => company;
            set => this.RaiseAndSetIfChanged(ref company, value);
        }

        /// <summary>
        /// The getter maps null or empty to the placeholder name without storing it.
        /// </summary>
        string avatar;
        public string Avatar
        {
            get
            {
                if (string.IsNullOrEmpty(avatar))
                    return "profile_placeholder.png";
                return avatar;
            }

            set
            {
                // The setter ignores assignments only while the field literally holds the
                // placeholder name; it raises "Avatar" on every accepted assignment, even an
                // unchanged one. A stored placeholder therefore blocks later values until the
                // AvatarFileKey or Person setter clears the field.
                if("profile_placeholder.png" != avatar)
                {
                    avatar = value;
                    this.RaisePropertyChanged("Avatar");
                }
            }
        }

        /// <summary>
        /// Starts at zero.
        /// </summary>
        int unreadMessage = 0;
        public int UnreadMessage
        {
            get => unreadMessage;
            set => this.RaiseAndSetIfChanged(ref unreadMessage, value);
        }
    }

    public class PersonCellModel : BaseCellViewModel
    {
        /// <summary>
        /// Shared avatar manager used by GetProfileImageAsync to request images.
        /// </summary>
        readonly EventsApp.API.AvatarManagerModule avatars;

        private Person _person;
        public Person Person
        {
            get => _person;
            set
            {
                //we need to load the image again
                _avatar = null;
                this.RaiseAndSetIfChanged(ref _person, value);
            }
        }

        public PersonCellModel(EventsApp.API.AvatarManagerModule avatars)
        {
            this.avatars = avatars;

            // Follows the Person.CorrelationId chain, so it fires when Person is replaced and when
            // a notifying Person changes its id. The Select reads Person.CorrelationId afresh
            // rather than the emitted value; otherwise filtering, visibility gating and Switch
            // behave as in PeopleChatModel.
            this.WhenAnyValue(x => x.Person.CorrelationId)
                .Where(cid => !string.IsNullOrEmpty(cid))
                .CombineLatest(this.WhenAnyValue(x => x.Visible), (cid, visible) => visible ? cid : "")
                .Select(cid => { return (!string.IsNullOrEmpty(cid)) ? GetProfileImageAsync(Person.CorrelationId) : Observable.Never<string>(); })
                .Switch()
                .BindTo(this, x => x.Avatar);
        }

        /// <summary>
        /// Dereferences Person directly, so it needs Person to be set; Surname comes first, as in
        /// BusinessCardCellModel.
        /// </summary>
        public String FullName => Person.Surname + " " + Person.Name;

        string _avatar;
        public string Avatar
        {
            get
            {
                if (string.IsNullOrEmpty(_avatar))
                    return "profile_placeholder.png";
                return _avatar;
            }
            set
            {
                if("profile_placeholder.png" != _avatar)
                {
                    _avatar = value;
                    this.RaisePropertyChanged("Avatar");
                }
            }
        }

        /// <summary>
        /// The same short-circuit as PeopleChatModel: a real stored path yields a silent Never
        /// observable, otherwise a sized avatar request.
        /// </summary>
        public IObservable<string> GetProfileImageAsync(string uid)
        {
            if (_avatar != "profile_placeholder.png" && !string.IsNullOrEmpty(_avatar))
                return Observable.Never<string>(_avatar);  // if already set, never do anything again (for now)

            // default, return observable
            return this.avatars.GetAvatar(uid, Globals.AvatarRequestSize);
        }
    }

    public class RegistrationAccount
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Cell { get; set; }

        public string Skype { get; set; }

        public string Country { get; set; }

        public string Company { get; set; }

        public string OrganizationUnit { get; set; }

        public string Role { get; set; }

        public string Description { get; set; }

        public string ERPId { get; set; }
    }

    public class SurveyQuestionModel
    {
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public string HeaderImg { get; set; }
        public string TypeQuestion { get; set;}
        public bool IsReasonRequested { get; set; }
        public bool IsMandatory { get; set; }

        /// <summary>
        /// Defaults to one answer per question unless the data sets a higher limit.
        /// </summary>
        public int NumMaxAnswers { get; set; } = 1;

        public List<Answer> Answers { get; set; }
    }

    /// <summary>
    /// Adds the user's free-text Reason and an untyped UserAnswer to the question definition.
    /// </summary>
    public class AppSurveyQuestionModel : SurveyQuestionModel
    {
        public string Reason { get; set; }
        public object UserAnswer { get; set; }
    }

    /// <summary>
    /// Both the group and each Answer carry EndSurvey and LinkedGroup, so these values can be set
    /// at either level.
    /// </summary>
    public class AppSurveyGroupQuestionsModel
    {
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public string HeaderImg { get; set; }
        public List<AppSurveyQuestionModel> Questions { get; set; }
        public bool ShowGroupTitle { get; set; }
        public bool EndSurvey { get; set; }
        public string LinkedGroup { get; set; }

    }
    public class Answer
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsSelected { get; set; }
        public bool EndSurvey { get; set; }
        public string LinkedGroup { get; set; }
    }
    /// <summary>
    /// Keeps the answer both as an untyped object and as a RawAnswer string alongside the
    /// question's id and type.
    /// </summary>
    public class SurveyAnswer 
    {
        public string QuestionId { get; set; }
        public string TypeQuestion { get; set; }
        public object Answer { get; set; }
        public string RawAnswer { get; set; }
        public string Reason { get; set; }
    }

    public class VenueCellModel : BaseCellViewModel
    {
        private DeferredAppContentModule _content;
        /// <summary>
        /// Returned by Image whenever no real path is stored yet.
        /// </summary>
        private const string IMAGE_PLACEHOLDER = "gallery_ph_light.jpg";

        public ICommand IconCommand { get; set; }

        private string _subtitle;
        public string Subtitle
        {
            get => _subtitle;
            set => this.RaiseAndSetIfChanged(ref _subtitle, value);
        }

        private string _image;
        private string _imageKey;
        public string ImageKey
        {
            get { return _imageKey; }
            set
            {
                // Computed before the assignment, because afterwards _imageKey already equals
                // value. Null, empty or unchanged keys skip the lookup. For example, changing "a"
                // to "b" when "b" is not cached sets Image to null, and the next Image read then
                // shows the placeholder and starts a fetch for "b".
                var keyChanged = !String.IsNullOrEmpty(value) && !value.Equals(_imageKey);
                this.RaiseAndSetIfChanged(ref _imageKey, value);

                if (keyChanged)
                {
                    // Uses the size-independent cache check and local path, while
                    // FetchProfileImageAsync works with the sized variants.
                    var isFetch = _content.IsFetched(_imageKey);
                    Image = isFetch ? _content.GetLocalPath(_imageKey): null;
                }
            }
        }
        public string Image
        {
            // Reading has a side effect: each read while the stored image is empty or equals the
            // placeholder starts another background fetch, so repeated binding reads can queue
            // several fetches until a path arrives.
            get
            {
                if (String.IsNullOrEmpty(_image) || _image.Equals(IMAGE_PLACEHOLDER))
                {
                    FetchProfileImageAsync(ImageKey);
                    return IMAGE_PLACEHOLDER;
                }

                return _image;
            }
            set { this.RaiseAndSetIfChanged(ref _image, value); }
        }

        bool _isLocationVisible;
        public bool IsLocationVisible
        {
            get => _isLocationVisible;
            set => this.RaiseAndSetIfChanged(ref _isLocationVisible, value);
        }

        public VenueCellModel(DeferredAppContentModule contents)
        {
            _content = contents;
        }
        /// <summary>
        /// Returns immediately; the work runs on the thread pool via Task.Run and is not awaited by
        /// callers. After FetchForSize completes, the sized cache is checked, and only a successful
        /// fetch updates Image; otherwise the placeholder stays.
        /// </summary>
        public void FetchProfileImageAsync(string fileKey)
        {
            Task.Run(async () => {

                await Task.Yield();
                await _content.FetchForSize(new[] { fileKey }, Globals.AvatarRequestSize, null);
                if (_content.IsFetchedForSize(fileKey, Globals.AvatarRequestSize))
                {
                    // The assignment is posted to Globals.UIMainScheduler so the Image setter and
                    // its change notification run there rather than on the pool thread.
                    Globals.UIMainScheduler.PostAtFrontAsync((ct) =>
                    {
                        this.Image =
                            _content.GetLocalPathForSize(fileKey, Globals.AvatarRequestSize);
                    });
                }
            });
        }
    }
    // generic pin model for maps
    public class PinModel
    {
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        /// <summary>
        /// Coordinates are plain doubles with no range check here.
        /// </summary>
        public double Lat { get; set; }
        public double Lon { get; set; }

        public string Color { get; set; }

        public string RouteTo { get; set; }

        public string Image { get; set; }
    }
    // more specific pin model with some venue specific properties
    public class VenueModel : PinModel
    {
        /// <summary>
        /// Adds a postal-style address string to the pin's title, coordinates and other fields.
        /// </summary>
        public string Address { get; set; }
    }
}
