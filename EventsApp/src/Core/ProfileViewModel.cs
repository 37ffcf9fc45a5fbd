/*
 * Builds and edits a person's profile screen as a list of cell view models. Load creates the
 * commands, the photo cell and one field cell per profile attribute. The first Appearing that
 * finds a person fills them from that record and adds any survey answers and the avatar. The
 * current user's own profile comes through a cache and can be edited, saved and given a new photo.
 * Another person's profile is read-only and shows only the requested, non-empty fields. Taps on
 * email, phone and social cells hand off to IUserCommand, with a web-link fallback for social
 * profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using EventsApp.API;
using System.Windows.Input;
using ReactiveUI;
using Xamarin.Forms;
using AppCore;
using System.Threading.Tasks;
using Acr.UserDialogs;
using System.Threading;
using EventsApp.Entities;
using Caching;
using Rg.Plugins.Popup.Extensions;
using EventsApp.Messages;
using System.Reactive.Linq;
using Nostromo;
using Nostromo.Navigation;
using AppCore.Contents;
using Plugin.Permissions.Abstractions;
using Plugin.Media;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Shared.Interfaces;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace EventsApp.Core
{
    /// <summary>
    /// Screen state is rebuilt in Load and filled in by the first successful Appearing, so Load
    /// must run before Appearing, SaveData or TakePhoto.
    /// </summary>
    public class ProfileViewModel : BaseViewModel
    {
        /// <summary>
        /// Only used through nameof in Appearing, so the cache key there is the identifier text
        /// rather than this value.
        /// </summary>
        private const string myProfileKey = "myprofilekey";

        /// <summary>
        /// Resolved from the container in Load only when still null, so an already set instance is
        /// kept.
        /// </summary>
        private IUserCommand userCommand;

        public DeferredAppContentModule Content { get; set; }

        public AvatarManagerModule Avatars { get; set; }

        public ICommand PhotoTapCommand { get; set; }

        public ProfilesModule Profiles { get; set; }

        public ICacheModule Cache { get; set; }

        public IPermissionCheck Permission { get; set; }

        public IRestAppModule Rest { get; set; }

        public ICommand SaveDataCommand { get; set; }

        /// <summary>
        /// Backing field for DynControls, which Appearing replaces with the finished list once the
        /// profile is loaded.
        /// </summary>
        private DynamicListSource dyn;

        public DynamicListSource DynControls
        {
            get => dyn;
            set => this.RaiseAndSetIfChanged(ref dyn, value);
        }

        /// <summary>
        /// Field cells keyed by the lower-case names that AddProfileFields and SaveData look up;
        /// filled once per Load by PopulateFieldsDictionary.
        /// </summary>
        private Dictionary<string, BaseCellViewModel> dicFields;

        private Person _person;
        private PhotoViewModel _photoVM;
        private LabelCellViewModel _nameVM;

        private TextBoxCellViewModel _note;
        private IconLabelCellViewModel _facebook;
        private IconLabelCellViewModel _linkedin;
        private IconLabelCellViewModel _twitter;

        /// <summary>
        /// Identifies whose profile is shown; it is also the avatar key and the survey answers
        /// lookup id.
        /// </summary>
        private string _correlationId;
        /// <summary>
        /// When null, every profile field is shown; otherwise a field needs its key in this list
        /// and a non-empty value.
        /// </summary>
        private string[] _fieldsToShow;

        /// <summary>
        /// Subscription that keeps the header name in sync with the name fields; disposed in
        /// Disappearing.
        /// </summary>
        private IDisposable token;
        /// <summary>
        /// Holds the stream of the last picked photo after it has been stored.
        /// </summary>
        private Stream _lastPhotoStream;

        private ICommand ChangePasswordCommand;
        private bool _canChangePassword = true;
        private bool _myProfile;
        public bool IsMyProfile
        {
            get => _myProfile;
            set => this.RaiseAndSetIfChanged(ref _myProfile, value);
        }
        private readonly string userPresenceSurveyId = null;

        /// <summary>
        /// Own-profile constructor: the correlation id is the signed-in user's identifier, and
        /// _fieldsToShow stays null, so every field cell is created and added.
        /// </summary>
        public ProfileViewModel(IAppCoreContext context) : base(context)
        {
            Title = Catalog.GetValue("Profile");
            _myProfile = true;
            _correlationId = Context.UserIdentity.UserIdentifier;
        }

        /// <summary>
        /// Other-person constructor: _myProfile keeps its default false, so cells are read-only and
        /// contact taps open mail or the dialer.
        /// </summary>
        public ProfileViewModel(IAppCoreContext context, string correlationId, string[] fieldsToShow, string userPresenceSurveyId = null) : base(context)
        {
            Title = Catalog.GetValue("Profile");
            _correlationId = correlationId;
            this.userPresenceSurveyId = userPresenceSurveyId;
            _fieldsToShow = fieldsToShow;
        }

        public override void Load()
        {
            base.Load();

            if (userCommand == null)
                userCommand = Nostromo.Container.Default.Resolve<IUserCommand>();

            // Reset on every Load so the next Appearing rebuilds the list from scratch.
            first = true;
            SaveDataCommand = ReactiveCommand.CreateFromTask(SaveData);
            // Only reaches the screen through the change-password link that Appearing adds for the
            // own profile.
            ChangePasswordCommand = ReactiveCommand.CreateFromTask(() => Navigator.PushAsync(Build.ViewModel(() => new ChangePasswordViewModel(Context))));

            _photoVM = new PhotoViewModel();
            _photoVM.ShowEditPhoto = _myProfile;
            // The int parameter is ignored; any tap opens the gallery or camera action sheet.
            _photoVM.PhotoTapCommand = ReactiveCommand.CreateFromTask<int>((arg) => TapOnPhoto());
            _photoVM.ImageSource = "profile_placeholder";

            dicFields = new Dictionary<string, BaseCellViewModel>();
            // Must run after _photoVM is set and before Appearing, because AddProfileFields and
            // SaveData index this dictionary directly.
            PopulateFieldsDictionary();
            _canChangePassword = Context.ResolveModule<LoginProviders.LoginProviderManager>().DefaultProvider.CanChangePassword;

            if (_myProfile)
            {
                // A stored guest device id equal to the user name marks a guest session, and a
                // guest gets no change-password link; a missing or non-string property becomes an
                // empty string.
                var guestDeviceId = Application.Current.Properties.ContainsKey("guest_deviceId") ? (Application.Current.Properties["guest_deviceId"] as string ?? "") : "";
                if (guestDeviceId.Equals(Context.UserIdentity.UserName))
                    _canChangePassword = false;
            }
        }

        bool first = true;

        public async override Task Appearing()
        {
            await base.Appearing();
            
            // first is cleared only after a person is loaded, so a failed load is retried on the
            // next appearance.
            if (first)
            {
                using (UserDialogs.Instance.Loading())
                {
                    // The fetch, the list building and the avatar lookup all run on a worker
                    // thread while the loading dialog stays up.
                    await Task.Run(async () =>
                   {
                       // The own profile goes through the cache with a three-second wait; another
                       // person's profile is fetched directly and blocks until it arrives.
                       if (_myProfile)
                           _person = await Cache.Get(nameof(myProfileKey), (ct) => Task.Run(() => Profiles.GetProfileByCorrelationId(_correlationId)))
                                .TryGet(TimeSpan.FromSeconds(3));
                       else
                           _person = Task.Run(() => Profiles.GetProfileByCorrelationId(_correlationId)).Result;

                       if (_person != null)
                       {
                           first = false;
                           var list = new List<BaseCellViewModel>();

                           // Order of cells: photo, name header, optional change-password link,
                           // separator, profile fields, then survey answers.
                           list.Add(_photoVM);

                           _nameVM = new LabelCellViewModel { Title = "username", FontStyle = "bold", FontSize = 20 };
                           list.Add(_nameVM);

                           if (_myProfile && _canChangePassword)
                           {
                               list.Add(new LinkButtonCellViewModel { Title = Catalog.GetValue("ChangePassword"), ItemCommand = ChangePasswordCommand });
                           }
                           list.Add(new SeparatorCellViewModel());

                           AddProfileFields(ref list);

                           // Survey answers are added only when a survey id was passed in and the
                           // request succeeds with a non-empty dictionary; on failure the profile
                           // shows without them.
                           if (!string.IsNullOrWhiteSpace(userPresenceSurveyId))
                           {
                               RestResponse res;

                               var r = await Rest.Get("userpresence/survey/" + userPresenceSurveyId + "/answers/" + _person.CorrelationId);
                               res = r;
                               if (res.Success)
                               {
                                   var myanswers = JsonConvert.DeserializeObject<Dictionary<string, List<ProfileAnswerModel>>>(res.Content);
                                   if (myanswers != null && myanswers.Any())
                                   {
                                       AddUserPresenceAnswersFields(ref list, myanswers);
                                   }
                               }
                           }

                           // The list is published in one assignment so the bound view sees the
                           // finished set of cells at once.
                           DynControls = new DynamicListSource(list);

                           // Runs after the list is published, so the placeholder image shows
                           // until an avatar path arrives.
                           await LoadImageFromDeferred();
                       }
                       else
                           UserDialogs.Instance.Alert(Catalog.GetValue("ErrorProfileData"));
                   });
                }
            }
        }

        /// <summary>
        /// Dictionary keys are ignored; every answer of every non-empty group becomes one
        /// question-and-answer cell, in dictionary order.
        /// </summary>
        private void AddUserPresenceAnswersFields(ref List<BaseCellViewModel> list, Dictionary<string, List<ProfileAnswerModel>> myanswers)
        {
            foreach (var key in myanswers)
            {
                if (key.Value?.Any() == true)
                {
                    foreach (var answer in key.Value)
                    {
                        list.Add(new SurveyAnswerCellViewModel
                        {
                            Title = answer.Question,
                            Text = answer.Answer
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Stops the name-header subscription; base.Disappearing runs after the local cleanup.
        /// </summary>
        public async override Task Disappearing()
        {
            token?.Dispose();
            token = null;
            await base.Disappearing();
        }

        /// <summary>
        /// Name and surname are always added; every other field follows the _fieldsToShow rule. For
        /// example, with ["email","phone"] and an empty phone, only email is added after name and
        /// surname.
        /// </summary>
        private void AddProfileFields(ref List<BaseCellViewModel> list)
        {
            list.Add(dicFields["name"]);
            list.Add(dicFields["surname"]);

            // CombineLatest emits after both fields have a value and again on each later edit, so
            // the header reads "name surname" while the user types.
            token = System.Reactive.Linq.Observable.CombineLatest(
                        (dicFields["name"] as RegistrationFieldViewModel).WhenAnyValue(name => name.Text),
                        (dicFields["surname"] as RegistrationFieldViewModel).WhenAnyValue(surname => surname.Text),
                        (name, surname) => new { name, surname })
                        .Subscribe((p) =>
                       {
                           // A null name or surname becomes an empty string in the concatenation,
                           // leaving a leading or trailing space.
                           _nameVM.Title = p.name + " " + p.surname;
                       });

            (dicFields["name"] as RegistrationFieldViewModel).Text = _person.Name;
            (dicFields["surname"] as RegistrationFieldViewModel).Text = _person.Surname;

            // When _fieldsToShow is null the field is added even if the person's value is empty,
            // which lets the owner fill it in.
            if ((_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Email) && _fieldsToShow.Contains("email"))))
            {
                (dicFields["email"] as RegistrationFieldViewModel).Text = _person.Email;
                list.Add(dicFields["email"]);
            }

            if (_fieldsToShow == null || (_fieldsToShow.Contains("company") && !string.IsNullOrEmpty(_person.Company)))
            {
                (dicFields["company"] as RegistrationFieldViewModel).Text = _person.Company;
                list.Add(dicFields["company"]);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Role) && _fieldsToShow.Contains("role")))
            {
                (dicFields["role"] as RegistrationFieldViewModel).Text = _person.Role;
                list.Add(dicFields["role"]);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.OrganizationUnit) && _fieldsToShow.Contains("organizationunit")))
            {
                (dicFields["organizationunit"] as RegistrationFieldViewModel).Text = _person.OrganizationUnit;
                list.Add(dicFields["organizationunit"]);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Country) && _fieldsToShow.Contains("country")))
            {
                (dicFields["country"] as RegistrationFieldViewModel).Text = _person.Country;
                list.Add(dicFields["country"]);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Language) && _fieldsToShow.Contains("language")))
            {
                (dicFields["language"] as RegistrationFieldViewModel).Text = _person.Language;
                list.Add(dicFields["language"]);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Phone) && _fieldsToShow.Contains("phone")))
            {
                (dicFields["phone"] as RegistrationFieldViewModel).Text = _person.Phone;
                list.Add(dicFields["phone"]);
            }
            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Cell) && _fieldsToShow.Contains("cell")))
            {
                (dicFields["cell"] as RegistrationFieldViewModel).Text = _person.Cell;
                list.Add(dicFields["cell"]);
            }
            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Skype) && _fieldsToShow.Contains("skype")))
            {
                (dicFields["skype"] as RegistrationFieldViewModel).Text = _person.Skype;
                list.Add(dicFields["skype"]);
            }

            // Social cells are built here rather than in dicFields, and SaveData reads their Title
            // back as the stored handle.
            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Facebook) && _fieldsToShow.Contains("facebook")))
            {
                _facebook = new IconLabelCellViewModel
                {
                    Title = _person.Facebook,
                    Icon = GetSocialIcon("facebook") + " " + Catalog.GetValue("SeeProfile"),
                    FontSize = 16,
                    IsEditable = _myProfile,
                    Type = SocialType.Facebook,
                    PlaceholderText = Catalog.GetValue("FacebookPlaceholder"),
                };
                // The lambda reads _facebook.Title at tap time, so a handle edited by the owner is
                // the one that opens.
                _facebook.ItemCommand = ReactiveCommand.Create(() => OpenSocial("facebook", _facebook.Title));
                list.Add(_facebook);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Twitter) && _fieldsToShow.Contains("twitter")))
            {
                _twitter = new IconLabelCellViewModel
                {
                    Title = _person.Twitter,
                    Icon = GetSocialIcon("twitter") + " " + Catalog.GetValue("SeeProfile"),
                    FontSize = 16,
                    IsEditable = _myProfile,
                    Type = SocialType.Twitter,
                    PlaceholderText = Catalog.GetValue("TwitterPlaceholder"),
                };
                _twitter.ItemCommand = ReactiveCommand.Create(() =>
                {
                    OpenSocial("twitter", _twitter.Title);
                });
                list.Add(_twitter);
            }

            if (_fieldsToShow == null || (!string.IsNullOrEmpty(_person.Linkedin) && _fieldsToShow.Contains("linkedin")))
            {
                _linkedin = new IconLabelCellViewModel
                {
                    Title = _person.Linkedin,
                    Icon = GetSocialIcon("linkedin") + " " + Catalog.GetValue("SeeProfile"),
                    FontSize = 16,
                    IsEditable = _myProfile,
                    Type = SocialType.Linkedin,
                    PlaceholderText = Catalog.GetValue("LinkedinPlaceholder")
                };
                _linkedin.ItemCommand = ReactiveCommand.Create(() =>
                {
                    OpenSocial("linkedin", _linkedin.Title);
                });

                list.Add(_linkedin);
            }

            // The notes cell is always added for the own profile; another person's notes need
            // non-blank text and "note" in _fieldsToShow.
            if (!_myProfile && (string.IsNullOrWhiteSpace(_person.Description) || _fieldsToShow?.Contains("note") != true))
                return;

            // The field is editable only on the own profile, where SaveData copies its text back
            // into Description.
            _note = new TextBoxCellViewModel { Title = Catalog.GetValue("ProfileNotes"), Text = _person.Description, IsEnabled = _myProfile , BackgroundColor="backgroundColor"};
            list.Add(_note);

        }

        /// <summary>
        /// The sheet's callbacks run the photo flow; Cancel has no action, and the method returns
        /// without waiting for a choice.
        /// </summary>
        private async Task TapOnPhoto()
        {
            UserDialogs.Instance.ActionSheet(new ActionSheetConfig
            {
                Options = new List<ActionSheetOption>
                {
                    new ActionSheetOption(Catalog.GetValue("Gallery"), async () =>
                     {
                         await TakePhoto(true);
                     }),
                    new ActionSheetOption(Catalog.GetValue("Camera"), async () =>
                    {
                        await TakePhoto(false);
                    }),
                    new ActionSheetOption(Catalog.GetValue("Cancel"), null)
                }
            });
        }

        /// <summary>
        /// Camera and storage permission are both required, even for a gallery pick; if either is
        /// refused the user sees an alert and nothing changes.
        /// </summary>
        public async Task TakePhoto(bool fromGallery = false)
        {
            var p = await Permission.CheckPermission(Plugin.Permissions.Abstractions.Permission.Camera);

            if (p && await Permission.CheckPermission(Plugin.Permissions.Abstractions.Permission.Storage))
            {
                Plugin.Media.Abstractions.MediaFile photo;
                if (!fromGallery)
                {
                    photo = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                    {
                        DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Rear,
                        SaveToAlbum = false,
                        CompressionQuality = 20,
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Small,
                    });
                }
                else
                {
                    photo = await CrossMedia.Current.PickPhotoAsync(new Plugin.Media.Abstractions.PickMediaOptions
                    {
                        CompressionQuality = 20,
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Small,
                    });
                }

                // A null photo, as when the picker or camera is cancelled, leaves the current
                // image as it is.
                if (photo != null)
                {
                    try
                    {
                        // The rotated stream is taken before the media file is disposed; the
                        // position is reset to 0 so Store reads from the start.
                        _lastPhotoStream = photo.GetStreamWithImageRotatedForExternalStorage();

                        photo.Dispose();
                        _lastPhotoStream.Position = 0;
                        await StoreContent(GetKey(), _lastPhotoStream);
                        // Shows the local copy right away; StoreContent has already waited for the
                        // sync so the path is valid.
                        _photoVM.ImageSource = Content.GetLocalPath(GetKey());
                    }
                    catch (Exception ex)
                    {
                        // Any failure in reading or storing is only written to the console, and
                        // the previous image stays.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            else
            {
                await UserDialogs.Instance.AlertAsync("Permission needed");
            }
        }

        /// <summary>
        /// For example, correlation id "abc" gives "/images/avatar/abc.png"; with no user identity
        /// the key is null.
        /// </summary>
        private string GetKey()
        {
            var userIdentity = Context.UserIdentity;
            return userIdentity != null ? $"/images/avatar/{_correlationId}.png" : null;
        }

        /// <summary>
        /// Returns the store result's Success flag, after waiting for the deferred sync to finish.
        /// </summary>
        private async Task<bool> StoreContent(string key, Stream fotoStream)
        {
            var res = await Content.Store(key, fotoStream);

            if (Content != null)
                await Content.WaitForDeferredSyncTerminated(); // Terminamos la sincronizaciÛn para asegurarnos de que el fichero est· en el localpath

            return res.Success;
        }

        /// <summary>
        /// The avatar list is invalidated first so a newly stored photo replaces any earlier cached
        /// one. The request asks for half the display width in pixels.
        /// </summary>
        private async Task LoadImageFromDeferred()
        {
            try
            {
                if (!string.IsNullOrEmpty(_correlationId))
                {
                    Avatars.InvalidateAvatarsList();
                    var path = await Avatars.GetAvatar(_correlationId, Measures.DisplayWidth_Pixel / 2);
                    // With no path, or any exception, the placeholder or the picked photo stays in
                    // place.
                    if (path != null)
                        _photoVM.ImageSource = path;
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Nothing happens unless the user confirms. Afterwards the edited values are copied into
        /// the loaded person, saved, and the page is popped.
        /// </summary>
        private async Task SaveData()
        {
            if (await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig { Message = Catalog.GetValue("SaveData"), OkText = Catalog.GetValue("Ok"), CancelText = Catalog.GetValue("Cancel") }))
            {
                using (UserDialogs.Instance.Loading())
                {
                    _person.Name = (dicFields["name"] as RegistrationFieldViewModel).Text;
                    _person.Surname = (dicFields["surname"] as RegistrationFieldViewModel).Text;
                    // Reads _note and the three social cells, which AddProfileFields creates
                    // whenever _fieldsToShow is null, as it is for the own profile.
                    _person.Description = _note.Text;
                    _person.Facebook = _facebook.Title;
                    _person.Twitter = _twitter.Title;
                    _person.Linkedin = _linkedin.Title;
                    _person.Company = (dicFields["company"] as RegistrationFieldViewModel).Text;
                    _person.Role = (dicFields["role"] as RegistrationFieldViewModel).Text;
                    _person.OrganizationUnit = (dicFields["organizationunit"] as RegistrationFieldViewModel).Text;
                    _person.Country = (dicFields["country"] as RegistrationFieldViewModel).Text;
                    _person.Language = (dicFields["language"] as RegistrationFieldViewModel).Text;
                    _person.Phone = (dicFields["phone"] as RegistrationFieldViewModel).Text;
                    _person.Cell = (dicFields["cell"] as RegistrationFieldViewModel).Text;
                    _person.Skype = (dicFields["skype"] as RegistrationFieldViewModel).Text;

                    await Profiles.SaveMyProfile(_person);

                    await Navigator.PopAsync();
                }
            }
        }

        /// <summary>
        /// Email is never editable. For another person, tapping email, phone or cell reads _person
        /// at tap time and opens mail or the dialer.
        /// </summary>
        private void PopulateFieldsDictionary()
        {
            dicFields.Add("name", new RegistrationFieldViewModel { Title = Catalog.GetValue("Name"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("surname", new RegistrationFieldViewModel { Title = Catalog.GetValue("Surname"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("email", new RegistrationFieldViewModel { Title = Catalog.GetValue("Email"), IsEmail = true, IsEditable = false, IsPwd = false, ItemCommand = _myProfile ? null : ReactiveCommand.CreateFromTask<string>((s) => OpenEmail(_person.Email)) });
            dicFields.Add("company", new RegistrationFieldViewModel { Title = Catalog.GetValue("Company"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("role", new RegistrationFieldViewModel { Title = Catalog.GetValue("Role"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("organizationunit", new RegistrationFieldViewModel { Title = Catalog.GetValue("OrganizationUnit"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("country", new RegistrationFieldViewModel { Title = Catalog.GetValue("Country"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("language", new RegistrationFieldViewModel { Title = Catalog.GetValue("Language"), IsEditable = _myProfile, IsPwd = false });
            dicFields.Add("phone", new RegistrationFieldViewModel { Title = Catalog.GetValue("Phone"), IsEditable = _myProfile, IsPwd = false, ItemCommand = _myProfile ? null : ReactiveCommand.CreateFromTask<string>((s) => OpenPhone(_person.Phone)) });
            dicFields.Add("cell", new RegistrationFieldViewModel { Title = Catalog.GetValue("Cell"), IsEditable = _myProfile, IsPwd = false, ItemCommand = _myProfile ? null : ReactiveCommand.CreateFromTask<string>((s) => OpenPhone(_person.Cell)) });
            dicFields.Add("skype", new RegistrationFieldViewModel { Title = Catalog.GetValue("Skype"), IsEditable = _myProfile, IsPwd = false });
        }

        /// <summary>
        /// The work is synchronous; the Task return type only lets it back the command built in
        /// PopulateFieldsDictionary.
        /// </summary>
        private async Task OpenEmail(string email)
        {
            userCommand.OpenEmail(email);
        }

        /// <summary>
        /// Shared by the phone and cell fields, each passing its own number.
        /// </summary>
        private async Task OpenPhone(string phone)
        {
            userCommand.OpenPhone(phone);
        }

        private void OpenSocial(string social, string username)
        {
            if (!string.IsNullOrWhiteSpace(username))
            {
                var profileUrl = GetSocialLink(social, username);

                bool appIsOk = false;

                if (!string.IsNullOrEmpty(profileUrl))
                    appIsOk = Task.Run(() => userCommand.OpenApp(profileUrl)).Result;

                if (!appIsOk)
                {
                    profileUrl = GetSocialLink(social, username, true);
                    userCommand.OpenUri(profileUrl);
                }
            }
        }

        /// <summary>
        /// Returns icon markup for the three known networks and an empty string for anything else.
        /// </summary>
        private string GetSocialIcon(string social)
        {
            switch (social)
            {
                case "facebook":
                    return "[[fab-facebook color=4267B2]]";
                case "linkedin":
                    return "[[fab-linkedin color=2867B2]]";
                case "twitter":
                    return "[[fab-twitter color=1DA1F2]]";
            }
            return string.Empty;
        }

        private string GetSocialLink(string social, string username, bool defaultLink = false)
        {
            var profileUrl = "www." + social + ".com/";

            if (defaultLink)
            {
                var linkedin = social.Equals("linkedin") ? "in/" : string.Empty;
                return profileUrl + linkedin + username;
            }

            switch (social)
            {
                case "facebook":
                    return getFacebookProfile(profileUrl + username);
                case "linkedin":
                    return profileUrl + "in/" + username;
            }
            return profileUrl + username;
        }

        private string getFacebookProfile(string url)
        {
            // The lookup is cached by page address and blocks until the cached or fetched value is
            // available.
            var fbprofile = Task.Run(() => Cache.Get(url,
                (c) => facebookProfileFromUrl(url, c))
                .CacheOrGet()).Result;

            return fbprofile;
        }

        private async Task<string> facebookProfileFromUrl(string url, CancellationToken c)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("user-agent", "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_13_6) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/74.0.3729.169 Safari/537.36");

                using (var result = client.GetAsync("https://" + url).Result)
                {
                    using (result.Content)
                    {
                        byte[] bytes = result.Content.ReadAsByteArrayAsync().Result;
                        string resultString = Encoding.UTF8.GetString(bytes);

                        var match = Regex.Match(resultString, "fb://profile/[0-9]*");
                        if (match.Success)
                        {
                            var fbID = match.Value;
                            return fbID;
                        }
                    }
                }

            }
            throw new Exception("Facebook ID not found");
        }
    }
}
