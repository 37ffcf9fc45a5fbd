/*
 * Requests login credentials for an email address. Load fills localized labels and reads the
 * description from a per-language configuration key. SendRequestCommand checks that the email is
 * present and well formed, then calls RegModule.RequestCredential with the trimmed address and
 * current channel and reports the outcome in an alert. CancelCommand just leaves the page.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Nostromo.Helpers;
using Nostromo.Interfaces;
using Nostromo.Navigation;
using ReactiveUI;

namespace EventsApp.Core
{
    public class RequestCredentialsPageViewModel : BaseViewModel
    {
        public RegistrationModule RegModule { get; set; }

        private string _description;
        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        public ICommand SendRequestCommand { get; set; }

        public ICommand CancelCommand { get; set; }

        private string _emailTitle;
        public string EmailTitle
        {
            get => _emailTitle;
            set => this.RaiseAndSetIfChanged(ref _emailTitle, value);
        }

        private string _email;
        public string Email
        {
            get => _email;
            set => this.RaiseAndSetIfChanged(ref _email, value);
        }

        private string _save;
        public string Save
        {
            get => _save;
            set => this.RaiseAndSetIfChanged(ref _save, value);
        }

        private string _cancel;
        public string Cancel
        {
            get => _cancel;
            set => this.RaiseAndSetIfChanged(ref _cancel, value);
        }

        public RequestCredentialsPageViewModel(AppCore.Interfaces.IAppCoreContext context) : base(context)
        {
            // Commands are created in the constructor so they exist before the view binds, even
            // ahead of Load.
            SendRequestCommand = ReactiveCommand.CreateFromTask(SendRequest);
            CancelCommand = ReactiveCommand.CreateFromTask(CancelRequest);
        }

        public override void Load()
        {
            base.Load();
            Save = Catalog.GetValue("Send");
            Cancel = Catalog.GetValue("Cancel");
            EmailTitle = Catalog.GetValue("YourMail");
            var currentLanguage=Catalog.GetLanguage().ToUpper();
            // The key uses the upper-cased language: "en" reads CREDENTIAL_REQUEST_EN.
            Description = Config.GetConfigValue("CREDENTIAL_REQUEST_"+currentLanguage);
        }

        private async Task SendRequest()
        {
            // Blank input gets InsertData before the format check, so only one alert is shown.
            if (string.IsNullOrWhiteSpace(Email))
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("InsertData"));
            }
            else if (!Helper.CorrectMailFormat(Email))
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("EmailNotValid"));
            }
            else
            {
                using (var load = UserDialogs.Instance.Loading())
                {
                    var res = await RegModule.RequestCredential(Email.Trim(), Pages.AppPages.CurrentChannel);
                    // Hides the loading dialog before the result alert instead of waiting for the
                    // using block to end.
                    load.Dispose();
                    // False is shown as EmailNotFound; no other failure reason is told apart.
                    if (res)
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CredetentialSentToEmail"));
                    else
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue("EmailNotFound"));
                }
            }
        }

        private async Task CancelRequest()
        {
            await Navigator.PopAsync();
        }

    }
}
