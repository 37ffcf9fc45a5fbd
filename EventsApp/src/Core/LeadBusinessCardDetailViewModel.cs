/*
 * Drives the screen for creating, scanning and editing one business-card lead, configured by a
 * JSON payload that lists companies, guest groups, extra fields and OCR field rules. The
 * constructor reads that payload; Appearing then builds the field cells on a background task,
 * fetches an existing card when a correlation id was given, and fills the cells from it. Photos
 * taken with TakePhoto can be sent to LeadModule for recognition, which fills the cells from the
 * returned card. SaveChanges copies the cells back into the card, uploads unrecognized photos,
 * checks required fields and duplicates, and saves. A shared Subject is signalled after each save
 * so subscribers, this view model included, can refresh the shown date and hour.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Acr.UserDialogs;
using AppCore.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Media;
using Plugin.Media.Abstractions;
using EventsWS;
using ReactiveUI;
using AppCore.DeferredAppContentModule;
using System.Threading.Tasks;
using Nostromo;
using Nostromo.Entities;
using Nostromo.Interfaces;
using EventsApp.Core.ObjectModel;
using System.Linq;
using EventsApp.Core.Models;
using System.Reactive.Subjects;
using Nostromo.Navigation;
using System.Reflection;
using AppCore.Models;

namespace EventsApp.Core
{
    public class LeadBusinessCardDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Identifier of the card being shown; null or empty means a new card, and SaveChanges
        /// generates one in that case.
        /// </summary>
        private string _correlationId;
        private string _moduleId;
        public ILocalStorageAppModule Local { get; set; }
        public IImageUtils ImageUtils { get; set; }
        public LeadGenerationModule LeadModule { get; set; }
        public DeferredAppContentModule _content { get; set; }
        public ProfilesModule ProfileM { get; set; }
        public IContactsManager Contacts { get; set; }

        private BusinessCard _card;
        private DynamicListSource _dynControls;
        private Subject<int> _cardObs;

        private PhotoWithTitleViewModel _frontPhotoVM;
        private PhotoWithTitleViewModel _backPhotoVM;

        private ActionButtonViewModel _sendPhoto;
        private TwoLinesComboSelectedViewModel _guestCompanies;

        /// <summary>
        /// Cells keyed by field name ("name", "surname", ... "date", "hour", plus "extra_" keys);
        /// created in Appearing, so nothing may read it before the first Appearing.
        /// </summary>
        private Dictionary<string, RegistrationFieldViewModel> _fieldsDict;
        /// <summary>
        /// Guest group names mapped to themselves, used as the combo source.
        /// </summary>
        private Dictionary<string, string> _guestComboSource;
        private IEnumerable<LeadGuestCompany> _guestCompaniesList;

        /// <summary>
        /// Company key to display title, taken from the payload and, once a card is known, without
        /// the companies already linked to it.
        /// </summary>
        private Dictionary<string, string> _allCompanies;
        /// <summary>
        /// One check cell per entry of _allCompanies, keyed by company key; the selected ones
        /// become the card's InterestedIn list.
        /// </summary>
        private Dictionary<string, CheckFieldViewModel> _companiesCheckFieldsDict;
        /// <summary>
        /// Extra field key to display title, read from the payload's "extraFields".
        /// </summary>
        private Dictionary<string, string> _extraFields;

        private bool _isUpdate;
        private bool _showAdvancedLead;
        private bool _showSimpleLead;
        private JObject _payload;
        private bool showingExistingCard;

        /// <summary>
        /// True when the card's photos are already on the server (existing card or successful
        /// recognition); false after a new photo, which makes SaveChanges upload the local files
        /// itself.
        /// </summary>
        private bool recognized;
        /// <summary>
        /// Whether SaveChanges asks LeadModule for an existing matching card before saving a new
        /// one.
        /// </summary>
        private bool _checkForDuplicates = false;
        /// <summary>
        /// Optional per-field visibility and required rules from the payload; when absent, every
        /// standard field is visible and only name and surname are required.
        /// </summary>
        private List<OCRField> _ocrFields;
        /// <summary>
        /// Filled as a side effect of getIsRequired while the cells are built, and later checked by
        /// FilledRequiredFields.
        /// </summary>
        private List<string> _requiredFields;

        private BusinessCard _recognizedCard;
        /// <summary>
        /// Loading dialog opened in SaveChanges and closed in SaveBusinessCard or on a validation
        /// failure, which is why it is a field rather than a local.
        /// </summary>
        private IProgressDialog loader;

        public DynamicListSource DynControls { get => _dynControls; set => this.RaiseAndSetIfChanged(ref _dynControls, value); }
        /// <summary>
        /// Local photo files keyed "front" and "back"; a null value means no photo for that side
        /// and is skipped at upload.
        /// </summary>
        private Dictionary<string, MediaFile> PhotoTaken = new Dictionary<string, MediaFile>();
        /// <summary>
        /// Makes the heavy setup in Appearing run only once after Load, even if the page appears
        /// several times.
        /// </summary>
        private bool _first;

        /// <summary>
        /// The payload must be assigned before the Get... helpers run, since they all read it.
        /// "checkForDuplicates" defaults to true when the key is missing.
        /// </summary>
        public LeadBusinessCardDetailViewModel(IAppCoreContext context, string correlationId, JObject payload, Subject<int> cardObs, bool showingExistingCard = false) : base(context)
        {
            _payload = payload;
            this.showingExistingCard = showingExistingCard;
            _correlationId = correlationId;
            _guestCompaniesList = GetGuestCompanies();
            _allCompanies = GetAllCompanies();
            _extraFields = GetExtraFields();
            _moduleId = _payload["moduleId"]?.ToString();
            _checkForDuplicates = bool.Parse(_payload["checkForDuplicates"]?.ToString() ?? "true");
            _ocrFields = _payload["ocrFields"]?.ToObject<List<OCRField>>();
            _requiredFields = new List<string>();
            _cardObs = cardObs;
        }

        /// <summary>
        /// Does nothing without a card; otherwise asks for confirmation and hands the card and the
        /// front image source to the contacts manager.
        /// </summary>
        public async Task ShareContact()
        {
            if (_card != null)
            {
                var result = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("ProcedereSalvataggioSuRubrica"));
                if (result)
                {
                    Contacts.SaveContact(_card, _frontPhotoVM.ImageSource);
                }
            }
        }

        public bool IsUpdate { get => _isUpdate; set => this.RaiseAndSetIfChanged(ref _isUpdate, value); }
        public bool ShowAdvancedLead { get => _showAdvancedLead; set => this.RaiseAndSetIfChanged(ref _showAdvancedLead, value); }
        public bool ShowSimpleLead { get => _showSimpleLead; set => this.RaiseAndSetIfChanged(ref _showSimpleLead, value); }

        /// <summary>
        /// Resets _first so the next Appearing rebuilds the cells, and clears the upload cells kept
        /// by LeadModule.
        /// </summary>
        public override void Load()
        {
            base.Load();
            _first = true;
            Title = Catalog.GetValue("BusinessCard");
            LeadModule.ClearUploadCellDict();
        }

        /// <summary>
        /// Subscription to _cardObs, created on each Appearing and disposed in Disappearing so
        /// appearances never stack handlers.
        /// </summary>
        IDisposable cardToken;
        public override async Task Appearing()
        {
            await base.Appearing();

            // After each save signal, shows the date and hour of _card.CreatedOn in local time,
            // using the short date ("d") and short time ("t") formats of the current culture.
            cardToken = _cardObs.Subscribe(_ =>
            {
                _fieldsDict["hour"].Text = _card.CreatedOn.ToLocalTime().ToString("t");
                _fieldsDict["date"].Text = _card.CreatedOn.ToLocalTime().Date.ToString("d");
            });

            if (_first)
            {
                // Short pause before the loading dialog and the background build start.
                await Task.Delay(200);
                using (UserDialogs.Instance.Loading())
                {
                    // The cells, the card fetch and the prefill all run on a thread-pool task
                    // while the loading dialog is shown.
                    await Task.Run(async () =>
                    {
                        _fieldsDict = new Dictionary<string, RegistrationFieldViewModel>();
                        // A correlation id means an existing card: the page is in update mode,
                        // photos count as already uploaded, and the company list is recomputed now
                        // that the card's linked companies are known.
                        if (!string.IsNullOrEmpty(_correlationId))
                        {
                            IsUpdate = true;
                            recognized = true;

                            ShowAdvancedLead = _payload["showAdvancedLead"]?.Value<bool>() ?? false;
                            // Simple lead is shown only when advanced lead is off and the page is
                            // in update mode; e.g. showAdvancedLead false with IsUpdate true gives
                            // ShowAdvancedLead false and ShowSimpleLead true.
                            ShowSimpleLead = !(_payload["showAdvancedLead"]?.Value<bool>() ?? false) && IsUpdate;

                            _card = await LeadModule.GetBusinessCard(_moduleId, _correlationId);
                            _allCompanies = GetAllCompanies();
                        }

                        // Must run before the check fields and the controls list, which read the
                        // dictionary it fills.
                        PopulateFieldsDictionary();

                        _frontPhotoVM = new PhotoWithTitleViewModel(_content)
                        {
                            ImageSource = "",
                            PhotoTapCommand = ReactiveCommand.CreateFromTask(() => TakePhoto(true)),
                            ViewPhotoCommand = ReactiveCommand.CreateFromTask(() => ViewPhoto(true)),
                            Text = Catalog.GetValue("ImageFront"),
                        };

                        _backPhotoVM = new PhotoWithTitleViewModel(_content)
                        {
                            ImageSource = "",
                            PhotoTapCommand = ReactiveCommand.CreateFromTask(() => TakePhoto(false)),
                            ViewPhotoCommand = ReactiveCommand.CreateFromTask(() => ViewPhoto(false)),
                            Text = Catalog.GetValue("ImageBack"),
                        };

                        _sendPhoto = new ActionButtonViewModel()
                        {
                            Title = Catalog.GetValue("SendPhoto"),
                            ItemCommand = ReactiveCommand.CreateFromTask(() => SendPhoto()),
                            ButtonStyle = ButtonStyle.SecondaryColor
                        };

                        // Built from _allCompanies as recomputed above, so companies already
                        // linked to the card get no check cell.
                        SetCheckFieldsForCompanies();

                        // creazione lista dei controlli nella maschera dettaglio evidenziatore
                        List<BaseCellViewModel> controls = new List<BaseCellViewModel>();
                        controls.Add(_frontPhotoVM);
                        controls.Add(_backPhotoVM);
                        controls.Add(_sendPhoto);
                        // Field cells follow the photo cells and the send button, in the
                        // dictionary's enumeration order.
                        controls.AddRange(_fieldsDict.Values);
                        // A null or empty result leaves out the guest group combo entirely.
                        _guestComboSource = await GetGuestCompaniesDictionary(_guestCompaniesList);

                        if (_guestComboSource?.Any() == true)
                        {
                            _guestCompanies = new TwoLinesComboSelectedViewModel()
                            {
                                Title = Catalog.GetValue("CustomerGroup"),
                                Source = new Source(_guestComboSource),
                                FontSize = 14,
                                BoldText = true
                            };
                            controls.Add(_guestCompanies);
                        }
                        controls.Add(new ListSeparatorViewModel() { CellHeight = 110 }); //perche non mostra l' ultimo elemento
                        DynControls = new DynamicListSource(controls);

                        // precompilo il dettaglio evidenziatore
                        if (_card != null)
                        {
                            // Contact-type fields get an action button (call, mail, web) instead
                            // of the plain icon; the rest hide the icon.
                            _fieldsDict["name"].Text = _card.Name;
                            _fieldsDict["name"].IsIconVisible = false;
                            _fieldsDict["surname"].Text = _card.Surname;
                            _fieldsDict["surname"].IsIconVisible = false;
                            _fieldsDict["title"].Text = _card.Title;
                            _fieldsDict["title"].IsIconVisible = false;
                            _fieldsDict["company"].Text = _card.Company;
                            _fieldsDict["company"].IsIconVisible = false;
                            _fieldsDict["address"].Text = _card.Address;
                            _fieldsDict["address"].IsIconVisible = false;
                            _fieldsDict["phone"].Text = _card.Phone;
                            _fieldsDict["phone"].TypeButton = TypeAction.Tel;
                            _fieldsDict["mobile"].Text = _card.Mobile;
                            _fieldsDict["mobile"].TypeButton = TypeAction.Tel;
                            _fieldsDict["email"].Text = _card.Email;
                            _fieldsDict["email"].TypeButton = TypeAction.Mail;
                            _fieldsDict["website"].Text = _card.Website;
                            _fieldsDict["website"].TypeButton = TypeAction.Web;
                            _fieldsDict["country"].Text = _card.Country;
                            _fieldsDict["country"].IsIconVisible = false;
                            _fieldsDict["date"].Text = _card.CreatedOn.ToLocalTime().Date.ToString("d");
                            _fieldsDict["date"].IsIconVisible = false;
                            _fieldsDict["hour"].Text = _card.CreatedOn.ToLocalTime().ToString("t");
                            _fieldsDict["hour"].IsIconVisible = false;
                            // Date and hour come from the card's creation time and cannot be
                            // edited.
                            _fieldsDict["date"].IsEditable = false;
                            _fieldsDict["hour"].IsEditable = false;
                            // A missing customer group selects the empty key.
                            _guestCompanies?.SetSelectedItem(_card.CustomerGroup ?? "");

                            // Image keys stored on the card are loaded by the photo cells
                            // themselves.
                            _frontPhotoVM.FetchCardImageAsync(_card.ImageFront);
                            _backPhotoVM.FetchCardImageAsync(_card.ImageBack);

                            RefreshScanTitle();

                            foreach (var item in _companiesCheckFieldsDict.Values)
                            {
                                // Marks a company as selected when its key is in the card's
                                // interest list for this module; a null list leaves it unselected.
                                item.IsSelected = _card.DictionaryLeadInterest[_moduleId]?.Contains(item.Name) ?? false;
                            }
                        }
                    });
                }

                _first = false;
            }
        }

        /// <summary>
        /// Shows "ResendPhoto" once the card has any stored image; e.g. ImageFront set and
        /// ImageBack null still gives "ResendPhoto", both empty gives "SendPhoto".
        /// </summary>
        void RefreshScanTitle()
        {
            _sendPhoto.Title = !string.IsNullOrEmpty(_card?.ImageFront) || !string.IsNullOrEmpty(_card?.ImageBack) ? Catalog.GetValue("ResendPhoto") : Catalog.GetValue("SendPhoto");
        }

        /// <summary>
        /// Disposing the subscription here pairs with the one created in Appearing.
        /// </summary>
        public override async Task Disappearing()
        {
            cardToken?.Dispose();
            cardToken = null;

            await base.Disappearing();
        }

        /// <summary>
        /// Takes a medium-size rear-camera photo at quality 50 without saving it to the album; a
        /// cancelled capture returns null and changes nothing.
        /// </summary>
        public async Task TakePhoto(bool front)
        {
            MediaFile fileFoto = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                SaveToAlbum = false,
                DefaultCamera = CameraDevice.Rear,
                CompressionQuality = 50,
                PhotoSize = PhotoSize.Medium
            });
            if (fileFoto != null)
            {
                try
                {
                    // A blurred photo only raises a warning; it is still kept and shown.
                    bool isBlur = ImageUtils.DetectBlur(fileFoto.Path, -10000000);
                    if (isBlur)
                    {
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue("BlurredWarning"), Catalog.GetValue("WarningTitle"), Catalog.GetValue("OK"));
                    }

                    // A new local photo means the server copy is stale, so SaveChanges will upload
                    // the files unless a recognition call succeeds afterwards.
                    recognized = false;
                    PhotoTaken[front ? "front" : "back"] = fileFoto;
                    if (front)
                    {
                        _frontPhotoVM.ImageSource = fileFoto.Path;
                    }
                    else
                    {
                        _backPhotoVM.ImageSource = fileFoto.Path;
                    }
                }
                catch (Exception ex)
                {
                    // Failures in blur detection or assignment are only written to the console;
                    // the photo is then not stored.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a gallery of the shown images, skipping empty sources and the "logo" placeholder,
        /// and opens it at the first item.
        /// </summary>
        private async Task ViewPhoto(bool front)
        {
            List<MediaItem> mediaItems = new List<MediaItem>();
            if (!String.IsNullOrEmpty(_frontPhotoVM.ImageSource) && !_frontPhotoVM.ImageSource.Equals("logo"))
            {
                mediaItems.Add(new MediaItem { ImageKey = _frontPhotoVM.ImageUrl, Name = Catalog.GetValue("ImageFront"), IsLocal = true });
                // The back image is added only when the front one is present, so the carousel can
                // never start on the back image alone.
                if (!String.IsNullOrEmpty(_backPhotoVM.ImageSource) && !_backPhotoVM.ImageSource.Equals("logo"))
                {
                    mediaItems.Add(new MediaItem { ImageKey = _backPhotoVM.ImageUrl, Name = Catalog.GetValue("ImageBack"), IsLocal = true });
                }
            }

            if (mediaItems.Count > 0)
            {
                await Navigator.PushAsync(Build.ViewModel<GalleryCarouselPageViewModel>(() => new GalleryCarouselPageViewModel(Context, mediaItems, 0)));
            }
        }

        /// <summary>
        /// Sends the current photos for recognition and copies the recognized values into the
        /// cells.
        /// </summary>
        private async Task SendPhoto()
        {
            if (String.IsNullOrEmpty(_frontPhotoVM.ImageSource) && String.IsNullOrEmpty(_backPhotoVM.ImageSource))
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("NoPhotoTaken"));
            }
            else
            {
                using (var localLoader = UserDialogs.Instance.Loading())
                {

                    // Recognition mode passed to LeadModule as its integer value.
                    ImageRecognizer recognizer = ImageRecognizer.All;
                    try
                    {
                        PreparePhotoTaken();
                        // Passing the current card's correlation id, when there is one, ties the
                        // photos to that card; null is sent for a new card.
                        BusinessCard recognizedCard = await LeadModule.SendPhoto(PhotoTaken, _card?.CorrelationId, (int)recognizer);
                        _recognizedCard = recognizedCard;
                        // The server's id is kept in _correlationId and cleared on the card;
                        // SaveChanges writes _correlationId back onto the card before saving.
                        _correlationId = _recognizedCard.CorrelationId;
                        _recognizedCard.CorrelationId = null;
                        // Set only when the call succeeded, so SaveChanges still uploads the
                        // local photos otherwise.
                        recognized = true;
                    }
                    catch (Exception)
                    {
                        localLoader.Dispose();
                    }
                }
                // Copies only the standard text fields; extra fields, date, hour and company
                // selections keep their current values.
                if (_recognizedCard != null)
                {
                    _fieldsDict["name"].Text = _recognizedCard.Name;
                    _fieldsDict["surname"].Text = _recognizedCard.Surname;
                    _fieldsDict["title"].Text = _recognizedCard.Title;
                    _fieldsDict["company"].Text = _recognizedCard.Company;
                    _fieldsDict["address"].Text = _recognizedCard.Address;
                    _fieldsDict["phone"].Text = _recognizedCard.Phone;
                    _fieldsDict["mobile"].Text = _recognizedCard.Mobile;
                    _fieldsDict["email"].Text = _recognizedCard.Email;
                    _fieldsDict["website"].Text = _recognizedCard.Website;
                    _fieldsDict["country"].Text = _recognizedCard.Country;
                    _frontPhotoVM.FetchCardImageAsync(_recognizedCard.ImageFront);
                    _backPhotoVM.FetchCardImageAsync(_recognizedCard.ImageBack);
                    // The recognized card becomes the card that SaveChanges will update.
                    _card = _recognizedCard;
                }
                RefreshScanTitle();
            }
        }

        /// <summary>
        /// Rebuilds both PhotoTaken entries from what the photo cells currently show, so a side
        /// with no image becomes null.
        /// </summary>
        private void PreparePhotoTaken()
        {
            PhotoTaken["front"] = ExtractFromPhotoControl(_frontPhotoVM);
            PhotoTaken["back"] = ExtractFromPhotoControl(_backPhotoVM);
        }

        /// <summary>
        /// The returned MediaFile opens the file only when its stream is requested; an empty source
        /// gives null.
        /// </summary>
        private MediaFile ExtractFromPhotoControl(PhotoWithTitleViewModel vm)
        {
            MediaFile ret = null;
            if (!string.IsNullOrEmpty(vm.ImageSource))
            {
                ret = new MediaFile(vm.ImageSource, () => new FileStream(vm.ImageSource, FileMode.Open));
            }
            return ret;
        }

        /// <summary>
        /// Creates the standard cells with their OCR visibility and required flags, then one cell
        /// per configured extra field, then the read-only date and hour cells.
        /// </summary>
        private void PopulateFieldsDictionary()
        {
            _fieldsDict.Add("name", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Name"), IsPwd = false, IsVisible = getIsOcrVisible("name"), IsRequired = getIsRequired("name") });
            _fieldsDict.Add("surname", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Surname"), IsPwd = false, IsVisible = getIsOcrVisible("surname"), IsRequired = getIsRequired("surname") });
            _fieldsDict.Add("title", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Title"), IsPwd = false, IsVisible = getIsOcrVisible("title"), IsRequired = getIsRequired("title") });
            _fieldsDict.Add("company", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Company"), IsPwd = false, IsVisible = getIsOcrVisible("company"), IsRequired = getIsRequired("company") });
            _fieldsDict.Add("address", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Address"), IsPwd = false, IsVisible = getIsOcrVisible("address"), IsRequired = getIsRequired("address") });
            _fieldsDict.Add("country", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Country"), IsPwd = false, IsVisible = getIsOcrVisible("country"), IsRequired = getIsRequired("country") });
            _fieldsDict.Add("phone", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Phone"), IsPwd = false, IsVisible = getIsOcrVisible("phone"), IsRequired = getIsRequired("phone") });
            _fieldsDict.Add("mobile", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Mobile"), IsPwd = false, IsVisible = getIsOcrVisible("mobile"), IsRequired = getIsRequired("mobile") });
            _fieldsDict.Add("email", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Email"), IsPwd = false, IsVisible = getIsOcrVisible("email"), IsRequired = getIsRequired("email") });
            _fieldsDict.Add("website", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Website"), IsPwd = false, IsVisible = getIsOcrVisible("website"), IsRequired = getIsRequired("website") });

            // Extra field values come from the card when it has one; otherwise the cells start
            // empty.
            var extraFields = _card?.ExtraFields;
            if (_extraFields != null)
            {
                foreach (var item in _extraFields)
                {
                    var text = "";
                    if (extraFields != null && extraFields.Any() && extraFields.ContainsKey(item.Key))
                    {
                        text = extraFields[item.Key];
                    }
                    // The "extra_" prefix lets SaveChanges find these cells and recover the key;
                    // e.g. extra field "vat" titled "VAT number" becomes cell "extra_vat" and is
                    // saved back as ExtraFields["vat"].
                    _fieldsDict.Add($"extra_{item.Key}",
                        new RegistrationFieldViewModel()
                        { Title = item.Value, Text = text, IsIconVisible = false, IsPwd = false });
                }
            }
            _fieldsDict.Add("date", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Date"), IsEditable = false, IsPwd = false });
            _fieldsDict.Add("hour", new RegistrationFieldViewModel()
            { Title = Catalog.GetValue("Hour"), IsEditable = false, IsPwd = false });
        }

        /// <summary>
        /// Returns whether a field is required and records each required field in _requiredFields.
        /// With OCR rules, a field not listed there is not required; without them, only "name" and
        /// "surname" are.
        /// </summary>
        private bool getIsRequired(string name)
        {
            if (_ocrFields != null)
            {
                var fieldReq = _ocrFields.FirstOrDefault(f => f.Name.Equals(name))?.Required ?? false;
                if (fieldReq) _requiredFields.Add(name);
                return fieldReq;
            }
            var required = new List<string> { "name", "surname" };
            if (required.Contains(name)) _requiredFields.Add(name);
            return required.Contains(name); ;
        }

        /// <summary>
        /// A field is hidden only when an OCR rule for it sets Visible to false; unlisted fields
        /// and a missing rule list stay visible.
        /// </summary>
        private bool getIsOcrVisible(string name)
        {
            if (_ocrFields != null)
            {
                return _ocrFields.FirstOrDefault(f => f.Name.Equals(name))?.Visible ?? true;
            }
            return true;
        }

        /// <summary>
        /// Saves the card: creates a new one if needed, uploads local photos, copies the cells into
        /// the card, checks required fields and possible duplicates, then calls SaveBusinessCard.
        /// </summary>
        public async Task SaveChanges()
        {
            if (_correlationId == null)
            {
                // A new card gets a fresh 32-character hex identifier (Guid format "N").
                _card = new BusinessCard();
                _correlationId = System.Guid.NewGuid().ToString("N");
            }

            if (_correlationId != null)
            {
                loader = UserDialogs.Instance.Loading();

                // Local photos are uploaded only when no recognition call has already stored them.
                if (!recognized)
                {
                    foreach (var photo in PhotoTaken)
                    {
                        if (photo.Value == null) continue;
                        // Each side is stored under "temp/cards/{id}_{side}.jpg"; e.g. id "abc"
                        // and side "front" give "temp/cards/abc_front.jpg", and that key is
                        // written to ImageFront.
                        var photoKey = $"temp/cards/{_correlationId}_{photo.Key}.jpg";
                        var resp = await _content.Store(photoKey, photo.Value.GetStreamWithImageRotatedForExternalStorage());
                        if (resp.Success)
                        {
                            if (photo.Key.Equals("front", StringComparison.InvariantCultureIgnoreCase))
                            {
                                _card.ImageFront = photoKey;
                            }
                            else
                            {
                                _card.ImageBack = photoKey;
                            }
                            // Waits for the content module's deferred sync after each successful
                            // store, before the card that references the key is saved.
                            await _content.WaitForDeferredSyncTerminated();
                        }

                    }

                }

                // lavoro il dateTime per costruire sul server la rappresentazione senza conversione (Kind Unspecified)
                _card.CorrelationId = _correlationId;
                _card.Name = _fieldsDict["name"].Text;
                _card.Surname = _fieldsDict["surname"].Text;
                _card.Title = _fieldsDict["title"].Text;
                _card.Company = _fieldsDict["company"].Text;
                _card.Address = _fieldsDict["address"].Text;
                _card.Phone = _fieldsDict["phone"].Text;
                _card.Mobile = _fieldsDict["mobile"].Text;
                _card.Email = _fieldsDict["email"].Text;
                _card.Website = _fieldsDict["website"].Text;
                _card.Country = _fieldsDict["country"].Text;
                _card.InterestedIn = GetInterestedInCompanies()?.ToList();
                _card.CreatedBy = _card.CreatedBy;
                // No guest group combo or no selection saves an empty customer group.
                _card.CustomerGroup = _guestCompanies?.SelectedKey ?? string.Empty;
                var currentOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                // Only the whole-hours part of the local UTC offset is kept; e.g. an offset of
                // +05:30 gives 5.
                _card.TimeOffset = currentOffset.Hours;
                if (_card.ExtraFields == null) _card.ExtraFields = new Dictionary<string, string>();
                // Writes every extra cell back under its key without the "extra_" prefix, creating
                // the dictionary when the card has none.
                foreach (var extra in _fieldsDict.Where(k => k.Key.StartsWith("extra_")))
                {
                    _card.ExtraFields[extra.Key.Replace("extra_", "")] = extra.Value.Text;
                }

                // Validation runs on the card after the copy above, so photos may already be
                // uploaded when it fails.
                var missedRequiredFields = FilledRequiredFields();
                if (missedRequiredFields.Count > 0)
                {
                    loader.Dispose();
                    string msg = Catalog.GetValue("CheckBusinessMandatoryFields") + ": " + string.Join(',', missedRequiredFields);
                    await UserDialogs.Instance.AlertAsync(msg);

                    return;
                }

                // A card opened from the duplicate prompt skips the duplicate check and is saved
                // directly.
                if (showingExistingCard)
                {
                    await SaveBusinessCard();
                }
                else if (_checkForDuplicates)
                {
                    string photoKey = string.Empty;
                    // Only new cards are checked; in update mode the empty key leads straight to
                    // saving.
                    if (!IsUpdate)
                    {
                        // A non-empty result is the correlation id of a matching card.
                        photoKey = await LeadModule.CheckBusinessCardExists(_card, _moduleId);
                    }

                    if (string.IsNullOrEmpty(photoKey))
                    {
                        await SaveBusinessCard();
                    }
                    else
                    {
                        loader?.Dispose();
                        // Confirming saves anyway; cancelling opens the matching card instead.
                        var result = await UserDialogs.Instance.ConfirmAsync(Catalog.GetValue("BusinessCardExists"), null, Catalog.GetValue("SaveBusinessCard"), Catalog.GetValue("ShowBusinessCard"));
                        if (result)
                        {
                            await SaveBusinessCard();
                        }
                        else
                        {
                            await OpenBusinessCardPage(photoKey);
                        }
                    }
                }
                else
                {
                    await SaveBusinessCard();
                }
            }
        }

        /// <summary>
        /// Returns the names of required fields whose card property is empty, capitalized for the
        /// message; e.g. "surname" with an empty Surname adds "Surname".
        /// </summary>
        private List<string> FilledRequiredFields()
        {

            var missedFields = new List<string>();

            foreach (var requiredField in _requiredFields)
            {
                string capitalized_field = requiredField[0].ToString().ToUpper() + requiredField.Substring(1);
                // The field key is matched to a public BusinessCard property ignoring case; a key
                // with no such property yields null and is reported as missing.
                PropertyInfo prop = _card.GetType().GetProperty(requiredField, BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                try
                {
                    string value = prop?.GetValue(_card)?.ToString();
                    if (string.IsNullOrEmpty(value)) missedFields.Add(capitalized_field);
                }
                catch
                {
                    // A property that cannot be read is reported as missing too.
                    missedFields.Add(capitalized_field);
                }
            }

            return missedFields;
        }

        /// <summary>
        /// Replaces the current page with a new instance for the given card, flagged as an existing
        /// card so its own save skips the duplicate check; the payload and save signal are shared.
        /// </summary>
        private async Task OpenBusinessCardPage(string correlationId)
        {
            await Navigator.PopAsync(false);
            await Navigator.PushAsync(Build.ViewModel<LeadBusinessCardDetailViewModel>(() =>
            new LeadBusinessCardDetailViewModel(Context, correlationId, _payload, _cardObs, true)));
        }

        /// <summary>
        /// On success the server's card replaces _card, subscribers are signalled with 0, and the
        /// page switches to update mode, which unlocks the navigation methods.
        /// </summary>
        private async Task SaveBusinessCard()
        {

            var res = await LeadModule.SaveBusinessCard(_card, _moduleId, IsUpdate);
            loader?.Dispose();
            if (res != null)
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("BusinessCardSaved"));
                _card = res;
                _cardObs.OnNext(0);
                IsUpdate = true;
                ShowAdvancedLead = _payload["showAdvancedLead"]?.Value<bool>() ?? false;
                ShowSimpleLead = !(_payload["showAdvancedLead"]?.Value<bool>() ?? false) && IsUpdate;
            }
            else
            {
                loader?.Dispose();
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("BusinessCardError"));

            }

        }

        /// <summary>
        /// Yields the company keys of the selected check cells; the query is evaluated lazily when
        /// enumerated.
        /// </summary>
        private IEnumerable<string> GetInterestedInCompanies()
        {
            return _companiesCheckFieldsDict.Where(i => i.Value.IsSelected == true).Select(i => i.Value.Name);
        }

        /// <summary>
        /// Maps each guest group name to itself. A null list, or two groups with the same name,
        /// ends in the catch and returns null, which hides the combo.
        /// </summary>
        private async Task<Dictionary<string, string>> GetGuestCompaniesDictionary(IEnumerable<LeadGuestCompany> guestCompanies)
        {
            try
            {
                var dictionary = new Dictionary<string, string>();
                foreach (var company in guestCompanies)
                {
                    dictionary.Add(company.Name, company.Name);
                }
                return dictionary;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each check cell shows the company title and keeps the company key as its Name.
        /// </summary>
        private void SetCheckFieldsForCompanies()
        {
            _companiesCheckFieldsDict = new Dictionary<string, CheckFieldViewModel>();
            if (_allCompanies != null)
            {
                foreach (var review in _allCompanies)
                {
                    _companiesCheckFieldsDict.Add(review.Key, new CheckFieldViewModel() { Title = review.Value, Name = review.Key });
                }
            }
        }

        /// <summary>
        /// Requires a saved card; builds a project for the card's contact, using the current user's
        /// profile company as creator company, and opens the company selection page.
        /// </summary>
        public async Task NavToCreateProject()
        {
            if (!IsUpdate)
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("MustSaveBusinessCardFirst"));

                return;
            }
            string profileCompany;
            var profile = await ProfileM.GetMyProfile();
            profileCompany = profile?.Company;
            ProjectModel project = new ProjectModel
            {
                Businesscard = _card.CorrelationId,
                ProjectCreatorCompany = profileCompany,
                ProjectSubjectName = _card.Name + " " + _card.Surname,
                ProjectSubjectCompany = _card.Company,
                Company = _card.Company
            };

            await Navigator.PushAsync(Build.ViewModel<LeadProjectCompaniesViewModel>(() => new LeadProjectCompaniesViewModel(Context, _moduleId, project)));
        }

        /// <summary>
        /// Requires a saved card; opens the event list for this card and module.
        /// </summary>
        public async Task NavToEventsList(bool isVisit = false)
        {
            if (!IsUpdate)
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("MustSaveBusinessCardFirst"));

                return;
            }

            await Navigator.PushAsync(Build.ViewModel<LeadEventsListViewModel>(() =>
              new LeadEventsListViewModel(Context, Catalog.GetValue("LeadEventsListTitle"), _moduleId, _payload, _card.CorrelationId)));
        }

        /// <summary>
        /// Navigation errors are caught and ignored.
        /// </summary>
        public async Task NavToGalleryFilters()
        {
            try { await Navigator.PushAsync(Build.ViewModel<LeadGalleryFiltersPageViewModel>(() => new LeadGalleryFiltersPageViewModel(Context, _correlationId))); }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Requires a saved card; the survey and contact type come from the payload key and value
        /// chosen by isVisit.
        /// </summary>
        public async Task NavToCreateEventVisit(bool isVisit = false)
        {
            if (!IsUpdate)
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("MustSaveBusinessCardFirst"));

                return;
            }
            var leadContact = new AppPagesModule.LeadContactEvent
            {
                Address = _card.Address,
                ContactName = _card.Name,
                ContactSurname = _card.Surname
            };
            var survey = _payload.GetValue(isVisit ? "surveyVisit" : "surveyEvent")?.ToString();
            var contactType = isVisit ? AppPagesModule.LeadContactEventType.Visit : AppPagesModule.LeadContactEventType.Event;
            await Navigator.PushAsync(Build.ViewModel<LeadEventDetailViewModel>(() => new LeadEventDetailViewModel(Context, _card, _moduleId, leadContact, false, contactType, survey)));
        }

        /// <summary>
        /// Returns null when "guestCompanies" is missing or does not deserialize into a list.
        /// </summary>
        private IEnumerable<LeadGuestCompany> GetGuestCompanies()
        {
            try
            {
                var field = _payload["guestCompanies"];
                var guestCompanies = JsonConvert.DeserializeObject<List<LeadGuestCompany>>(field.ToString());

                return guestCompanies;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "allCompanies" and drops the keys already linked to the card; e.g. {A, B} with
        /// linked [A] gives {B}. Called in the constructor before any card is known, so that first
        /// result is unfiltered. Missing or invalid data returns null.
        /// </summary>
        private Dictionary<string, string> GetAllCompanies()
        {
            try
            {
                List<string> linked = _card?.Companies;

                var field = _payload["allCompanies"];
                var allCompanies = JsonConvert.DeserializeObject<Dictionary<string, string>>(field.ToString());

                if (linked != null)
                {
                    var list_filtered = allCompanies.Where(c => !linked.Contains(c.Key)).ToList();
                    allCompanies = list_filtered.ToDictionary(x => x.Key, x => x.Value);
                }

                return allCompanies;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty dictionary when "extraFields" is missing or cannot be deserialized.
        /// </summary>
        private Dictionary<string, string> GetExtraFields()
        {
            var extraFields = new Dictionary<string, string>();
            try
            {
                var field = _payload["extraFields"];
                extraFields = JsonConvert.DeserializeObject<Dictionary<string, string>>(field.ToString());
            }
            catch (Exception)
            {

            }
            return extraFields;
        }


    }
}
