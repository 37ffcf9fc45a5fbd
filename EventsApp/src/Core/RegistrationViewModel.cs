/*
 * Builds a registration form from configuration and submits it as a new account. Load creates a
 * fixed dictionary of field view models keyed by lower-case names. The first Appearing after Load
 * reads the semicolon-separated REGISTRATION_FIELDS_TO_VIEW setting, adds the matching fields (an
 * entry with '*' becomes mandatory) and wraps them with a logo, intro text and Save button in a
 * DynamicListSource. Save runs checkInputFields, then checkPassword, then sends a
 * RegistrationAccount to RegModule.Register. Load must run before Appearing, since Appearing reads
 * _fieldsDict and only builds the form while first is true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Nostromo.Helpers;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
    public class RegistrationViewModel : BaseViewModel
    {
        /// <summary>
        /// Must be set before Save runs, because Save calls Register on it.
        /// </summary>
        public RegistrationModule RegModule { get; set; }
        /// <summary>
        /// Keys are the lower-case names added in PopulateFieldsDictionary; every lookup in this
        /// class indexes directly, so a key not added there throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, RegistrationFieldViewModel> _fieldsDict;
        private DynamicListSource _dynControls;
        public DynamicListSource DynControls
        {
            get => _dynControls;
            set => this.RaiseAndSetIfChanged(ref _dynControls, value);
        }

        /// <summary>
        /// Raw configuration entries, still carrying any '*' suffix, which is why Save and
        /// checkPassword test both "name" and "name*".
        /// </summary>
        private IEnumerable<string> _btnsToShow;
        /// <summary>
        /// Names without the '*' suffix; checkMandatoryField looks each one up in _fieldsDict.
        /// </summary>
        private List<string> _btnsMandatory;

        public RegistrationViewModel(AppCore.Interfaces.IAppCoreContext context) : base(context)
        {
        }

        /// <summary>
        /// Set by Load and cleared by the first Appearing, so the form is built once per Load.
        /// </summary>
        bool first;

        public override void Load()
        {
            base.Load();
            first = true;
            // A fresh dictionary on each Load, because PopulateFieldsDictionary uses Add, which
            // throws on a key already present.
            _fieldsDict = new Dictionary<string, RegistrationFieldViewModel>();
            Title = Catalog.GetValue("RegistrationPage");
            PopulateFieldsDictionary();
        }

        public override Task Appearing()
        {
            if (first)
            {
                // Rebuilt with the form so mandatory names from an earlier build do not carry
                // over.
                _btnsMandatory = new List<string>();
                // The using declaration keeps the loading dialog up until the if block ends.
                using var progressDialog = UserDialogs.Instance.Loading("");
                first = false;
                var currentLanguage = Catalog.GetLanguage().ToUpper();
                string strReg = Config.GetConfigValue("GUEST_REGISTRATION_" + currentLanguage);
                // Split keeps empty entries and does not trim: "name;company*;" gives "name",
                // "company*" and "", and the empty one is skipped in the loop below.
                _btnsToShow = Config.GetConfigValue("REGISTRATION_FIELDS_TO_VIEW").Split(';').ToList();

                List<BaseCellViewModel> controls =
                    new List<BaseCellViewModel>();

                controls.Add(new ImageCellViewModel()
                {
                    BackgroundColor = "transparent",
                    ImgSource = "logo",
                    ImgAspect = "aspectFit",
                    CellHeight = 150
                });

                controls.Add(new PlainTextCellViewModel()
                {
                    Title = strReg
                });
                // The email/username field is always shown first among the inputs, whatever the
                // configuration lists.
                controls.Add(_fieldsDict["username"]);

                foreach (var btn in _btnsToShow)
                {
                    // When the entry contains '*', the final character is dropped: "company*"
                    // becomes "company".
                    var nameBtn = btn.Contains('*') ? btn.Remove(btn.Length - 1) : btn;
                    // Blank entries and names with no dictionary entry are skipped without any
                    // message.
                    if (!string.IsNullOrWhiteSpace(btn) && _fieldsDict.ContainsKey(nameBtn))
                    {
                        if (btn.Contains('*'))
                        {
                            _btnsMandatory.Add(nameBtn);
                            // Marks the label and records the name so checkMandatoryField requires
                            // it to be non-blank.
                            _fieldsDict[nameBtn].Title = _fieldsDict[nameBtn].Title + " *";
                        }
                        controls.Add(_fieldsDict[nameBtn]);

                        // Compares the name without '*', so the complexity hint and the repeat
                        // field are added for both "password" and "password*".
                        if (nameBtn.CompareTo("password") == 0)
                        {
                            controls.Add(new LabelCellViewModel()
                            {
                                Title = Catalog.GetValue("PasswordComplexity"),
                                FontStyle = "bold",
                                FontSize = 12
                            });
                            // The repeat field is placed right after the complexity hint, so
                            // checkPassword has something to compare against.
                            controls.Add(_fieldsDict["repeatpassword"]);
                        }
                    }
                }

                // Save button is last, after all configured fields.
                controls.Add(new ActionButtonViewModel()
                {
                    Title = Catalog.GetValue("Save"),
                    ItemCommand = ReactiveCommand.CreateFromTask(() => Save()),
                    ButtonStyle = ButtonStyle.PrimaryColor
                });

                // Assigning through the property raises change notification so the view picks up
                // the new list.
                DynControls = new DynamicListSource(controls);
            }
            return base.Appearing();
        }

        /// <summary>
        /// Validates and then registers; each failed check has already shown its own alert, so a
        /// false result simply ends the method.
        /// </summary>
        private async Task Save()
        {
            // Required fields and email format are checked before the password, so at most one
            // alert is shown per attempt.
            bool all = await checkInputFields();

            if (all)
            {
                bool isPwdOk = await checkPassword();
                if (isPwdOk)
                {
                    using (var load = UserDialogs.Instance.Loading(""))
                    {
                        // Username and Email both come from the trimmed username field; fields not
                        // in the configuration are sent as null, while Surname and Name are always
                        // read.
                        RegistrationAccount account = new RegistrationAccount
                        {
                            UserName = _fieldsDict["username"].Text.Trim(),
                            Surname = _fieldsDict["surname"].Text,
                            Name = _fieldsDict["name"].Text,
                            Email = _fieldsDict["username"].Text.Trim(),
                            Company = _btnsToShow.Contains("company") || _btnsToShow.Contains("company*") ? _fieldsDict["company"].Text : null,
                            OrganizationUnit = _btnsToShow.Contains("organizationunit") || _btnsToShow.Contains("organizationunit*") ? _fieldsDict["organizationunit"].Text : null,
                            Role = _btnsToShow.Contains("role") || _btnsToShow.Contains("role*") ? _fieldsDict["role"].Text : null,
                            Phone = _btnsToShow.Contains("phone") || _btnsToShow.Contains("phone*") ? _fieldsDict["phone"].Text : null,
                            Cell = _btnsToShow.Contains("cell") || _btnsToShow.Contains("cell*") ? _fieldsDict["cell"].Text : null,
                            Skype = _btnsToShow.Contains("skype") || _btnsToShow.Contains("skype*") ? _fieldsDict["skype"].Text : null,
                            Country = _btnsToShow.Contains("country") || _btnsToShow.Contains("country*") ? _fieldsDict["country"].Text : null,
                            Password = _btnsToShow.Contains("password") || _btnsToShow.Contains("password*") ? _fieldsDict["password"].Text : null,
                            ERPId = _btnsToShow.Contains("erpid") || _btnsToShow.Contains("erpid*") ? _fieldsDict["erpid"].Text : null
                        };

                        var resRegister = await RegModule.Register(account, Pages.AppPages.CurrentChannel);
                        // Hides the loading dialog before any alert or navigation; otherwise it
                        // would stay up until the using block ends.
                        load.Dispose();
                        // Register succeeds with a Person; any other result is read as a string
                        // used as a catalog key for the error message.
                        if (resRegister is Entities.Person)
                        {
                            await UserDialogs.Instance.AlertAsync(Catalog.GetValue("SuccesRegistered"));

                            await Navigator.PopToRootAsync();
                        }
                        else
                        {
                            var errCode = resRegister as string;
                            await UserDialogs.Instance.AlertAsync(Catalog.GetValue(errCode));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false after showing InsertData when the username or any mandatory field is
        /// blank, or EmailNotValid when the username fails the mail format check.
        /// </summary>
        private async Task<bool> checkInputFields()
        {
            if (string.IsNullOrWhiteSpace(_fieldsDict["username"].Text) ||
                           checkMandatoryField())
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("InsertData"));
                return false;
            }
            else if (!Helper.CorrectMailFormat(_fieldsDict["username"].Text))
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("EmailNotValid"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// ORs the blank test over every mandatory field, so true means at least one is blank; an
        /// empty list returns false.
        /// </summary>
        private bool checkMandatoryField()
        {
            bool checkMandatory = false;
            foreach (var field in _btnsMandatory)
            {
                checkMandatory |= string.IsNullOrWhiteSpace(_fieldsDict[field].Text);
            }
            return checkMandatory;
        }

        /// <summary>
        /// Match and complexity are checked only when the entry is "password" or "password*"; any
        /// other configuration returns true without checking.
        /// </summary>
        private async Task<bool> checkPassword()
        {
            if (_btnsToShow.Contains("password") || _btnsToShow.Contains("password*"))
            {
                bool result = false;
                // Mismatch is reported before complexity, so a weak password typed differently
                // twice gets PasswordDontMatch.
                if (!_fieldsDict["password"].Text.Equals(_fieldsDict["repeatpassword"].Text))
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("PasswordDontMatch"));
                }
                else if (!CorrectPasswordFormat(_fieldsDict["password"].Text))
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("PasswordComplexity"));
                }
                else
                {
                    result = true;
                }
                return result;
            }
            return true;
        }

        /// <summary>
        /// Adds thirteen fields; username, password and repeatpassword always carry " *" in their
        /// labels.
        /// </summary>
        private void PopulateFieldsDictionary()
        {
            _fieldsDict.Add("username", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Email") + " *",
                IsPwd = false
            });

            _fieldsDict.Add("surname", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Surname"),
                IsPwd = false
            });

            _fieldsDict.Add("name", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Name"),
                IsPwd = false
            });

            _fieldsDict.Add("company", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Company"),
                IsPwd = false
            });

            _fieldsDict.Add("role", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Role"),
                IsPwd = false
            });

            _fieldsDict.Add("organizationunit", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("OrganizationUnit"),
                IsPwd = false
            });

            _fieldsDict.Add("country", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Country"),
                IsPwd = false
            });

            _fieldsDict.Add("phone", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Phone"),
                IsPwd = false
            });

            _fieldsDict.Add("cell", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Cell") ?? "",
                IsPwd = false
            });

            _fieldsDict.Add("skype", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Skype") ?? "",
                IsPwd = false
            });

            _fieldsDict.Add("password", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("Password") + " *",
                IsPwd = true
            });

            _fieldsDict.Add("repeatpassword", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("RepeatPassword") + " *",
                IsPwd = true
            });

            _fieldsDict.Add("erpid", new RegistrationFieldViewModel
            {
                Title = Catalog.GetValue("ERPId") ?? "",
                IsPwd = false
            });
        }

        /// <summary>
        /// A PSW_REGEX setting takes priority over Helper.CorrectPasswordFormat. Regex.Match
        /// succeeds on any matching substring unless the pattern is anchored, so "[0-9]" accepts
        /// "abc1".
        /// </summary>
        private bool CorrectPasswordFormat(string password)
        {
            bool result = false;
            var pswRegex = Config.GetConfigValue("PSW_REGEX");
            if (!string.IsNullOrEmpty(pswRegex))
            {
                Regex rgxPass = new Regex(pswRegex);
                Match m = rgxPass.Match(password);
                result = m.Success;
            }
            else
                result = Helper.CorrectPasswordFormat(password);
            return result;
        }
    }
}
