/*
 * Builds a change-password form and submits it. Load creates the three password fields once. Each
 * time the page appears, Appearing wraps those fields into DynControls together with a logo,
 * config text, a complexity hint and a Save button. Save validates the fields and sends the old
 * and new passwords through RegModule. It then either confirms and returns to the root page or
 * shows the returned message key translated. Load must run before Appearing and Save, because both
 * index the dictionary it fills.
 */
using AppCore.Interfaces;
using EventsApp.Core.Models;
using Nostromo;
using Nostromo.Navigation;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Acr.UserDialogs;

namespace EventsApp.Core
{
    public class ChangePasswordViewModel : BaseViewModel
    {
        /// <summary>
        /// Keyed by "oldpassword", "password" and "repeatpassword". The same instances are reused
        /// on every appearance, so typed text survives until Load runs again.
        /// </summary>
        private Dictionary<string, RegistrationFieldViewModel> _fieldsDict;
        private DynamicListSource _dynControls;
        private string _correlationId;

        public RegistrationModule RegModule { get; set; }

        public DynamicListSource DynControls
        {
            get { return _dynControls; }
            set { this.RaiseAndSetIfChanged(ref _dynControls, value); }
        }

        public ChangePasswordViewModel(IAppCoreContext context) : base(context)
        {
            _correlationId = Context.UserIdentity.UserIdentifier;
        }

        public override void Load()
        {
            base.Load();
            _fieldsDict = new Dictionary<string, RegistrationFieldViewModel>();
            Title = Catalog.GetValue("ChangePassword");

            PopulateFieldsDictionary();
        }

        public override Task Appearing()
        {
            // The loading dialog covers only the building of the cell list and is gone before
            // base.Appearing runs.
            using (UserDialogs.Instance.Loading())
            {
                string currentLanguage = Catalog.GetLanguage().ToUpper();
                string changePasswordConfig = Config.GetConfigValue("ChangePassword");

                var allElements = new List<BaseCellViewModel>();
                allElements.Add(new ImageCellViewModel()
                {
                    BackgroundColor = "transparent",
                    ImgSource = "logo",
                    ImgAspect = "aspectFit",
                    CellHeight = 150
                });
                allElements.Add(new PlainTextCellViewModel()
                {
                    Title = changePasswordConfig
                });
                allElements.Add(_fieldsDict["oldpassword"]);
                allElements.Add(_fieldsDict["password"]);
                allElements.Add(_fieldsDict["repeatpassword"]);
                allElements.Add(new LabelCellViewModel()
                {
                    Title = string.Format("(*) {0}", Catalog.GetValue("PasswordComplexity")),
                    FontStyle = "bold",
                    FontSize = 12
                });
                // Save runs through a ReactiveCommand, so the button cannot execute again while
                // the previous Save task is still running.
                allElements.Add(new ActionButtonViewModel()
                {
                    Title = Catalog.GetValue("Save"),
                    ItemCommand = ReactiveCommand.CreateFromTask(() => { return Save(); }),
                    ButtonStyle = ButtonStyle.SecondaryColor
                });
                DynControls = new DynamicListSource(allElements);
            }
            return base.Appearing();
        }

        private async Task Save()
        {
            // Nothing is sent unless every check passes; checkInputFields has already shown the
            // matching alert otherwise.
            bool correctFields = await checkInputFields();
            if (correctFields)
            {
                using (var loading = UserDialogs.Instance.Loading())
                {
                    // Both passwords are trimmed before being passed to AppAuth.Auth.MD5, and the
                    // trimmed new password is also sent as PasswordPlain.
                    var changePassword = new EventsApp.Core.Models.ChangePassword()
                    {
                        Password = AppAuth.Auth.MD5(_fieldsDict["oldpassword"].Text.Trim()),
                        NewPassword = AppAuth.Auth.MD5(_fieldsDict["password"].Text.Trim()),
                        PasswordPlain = _fieldsDict["password"].Text.Trim()
                    };
                    
                    object result = await RegModule.ChangePassword(changePassword, Pages.AppPages.CurrentChannel);
                    // Hides the loading dialog before an alert is shown, rather than waiting for
                    // the using block to end.
                    loading?.Dispose();

                    // Only the exact string "OK" counts as success; any other result is used as a
                    // catalog key for the error text.
                    if (result.Equals("OK"))
                    {
                        await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("SuccessChangePassword"));
                        await Navigator.PopToRootAsync();
                    }
                    else
                    {
                        string errorMessage = result as string;
                        await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue(errorMessage));
                    }
                }
            }
        }

        /// <summary>
        /// Checks in order and stops at the first failure, showing one alert. The first check fails
        /// if any field is empty or whitespace. Next, the new and repeated passwords must match
        /// exactly, case-sensitively. Last comes the complexity rule. Returns true only when all
        /// three checks pass.
        /// </summary>
        private async Task<bool> checkInputFields()
        {
            bool result = false;
            if (string.IsNullOrWhiteSpace(_fieldsDict["oldpassword"].Text) || string.IsNullOrWhiteSpace(_fieldsDict["password"].Text) || string.IsNullOrWhiteSpace(_fieldsDict["repeatpassword"].Text))
            {
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("InsertData"));
            }
            else if (!_fieldsDict["password"].Text.Equals(_fieldsDict["repeatpassword"].Text))
            {
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("PasswordDontMatch"));
            }
            else if (!CorrectPasswordFormat(_fieldsDict["password"].Text))
            {
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("PasswordComplexity"));
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Uses the PSW_REGEX config pattern when it is set, otherwise
        /// Helper.CorrectPasswordFormat. Regex.Match succeeds on a match anywhere in the string
        /// unless the pattern is anchored, so a mask of \d accepts "abc1".
        /// </summary>
        private bool CorrectPasswordFormat(string password)
        {
            bool result = false;
            string pswMask = Nostromo.Config.GetConfigValue("PSW_REGEX");

            if (!string.IsNullOrEmpty(pswMask))
            {
                Regex regex = new Regex(pswMask);
                Match match = regex.Match(password);
                result = match.Success;
            }
            else
            {
                result = Helper.CorrectPasswordFormat(password);
            }
            return result;
        }

        /// <summary>
        /// The " *" suffix marks each field as required, matching the "(*)" hint cell built in
        /// Appearing.
        /// </summary>
        private void PopulateFieldsDictionary()
        {
            _fieldsDict.Add("oldpassword", new RegistrationFieldViewModel() { Title = Catalog.GetValue("OldPassword") + " *", IsPwd = true });
            _fieldsDict.Add("password", new RegistrationFieldViewModel() { Title = Catalog.GetValue("NewPassword") + " *", IsPwd = true });
            _fieldsDict.Add("repeatpassword", new RegistrationFieldViewModel() { Title = Catalog.GetValue("RepeatPassword") + " *", IsPwd = true });
        }
    }
}
