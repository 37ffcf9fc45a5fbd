/*
 * Runs the login screen and the ways of getting in: credential login through the default or an
 * SA4MS provider, registration, and guest access. Globals.AccessMode, read once in the
 * constructor, picks the guest style. Legacy mode logs in with a configured guest account. The
 * other modes register this device once, store its id and key in the application properties, and
 * log in with credentials derived from the key and the guest PSK. In pure guest mode, Appearing
 * logs in automatically and keeps retrying until it succeeds. Each successful path, except legacy
 * guest entry, ends in PrivacyM.ShowPrivacy.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore;
using AppCore.AuthRestModule;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using Newtonsoft.Json.Linq;
using Nostromo.Attributes;
using Nostromo.Defaults.Services;
using Nostromo.Interfaces;
using ReactiveUI;
using UserDialogs = Acr.UserDialogs.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using EventsApp.LoginProviders;
using EventsApp.Core.Interfaces;
using EventsApp.Core.Modules;
using System.Reactive.Concurrency;
using Acr.UserDialogs;

namespace EventsApp.Core
{
    [PageViewModel(Route = "//login", Title = "Login", State = PageState.Root)]
    public class LoginPageViewModel : BaseViewModel
    {
        /// <summary>
        /// missingGuestPSK marks a guest mode whose PSK is empty; the first Appearing turns it into
        /// legacy after alerting the user.
        /// </summary>
        private enum accessMode { guest, registration, legacy, registrationAndGuest, missingGuestPSK }
        private accessMode _accessMode;
        /// <summary>
        /// Resolved on every access, so it always reflects the manager's current default provider.
        /// </summary>
        public ILoginProvider LoginProvider => Context.ResolveModule<LoginProviderManager>().DefaultProvider;
        public ILocalMachineAppModule LocalMachine { get; set; }
        public DeferredAppContentModule Content { get; set; }
        public PrivacyModule PrivacyM { get; set; }

        private string usernameTitle;
        private string passwordTitle;
        private string username;
        private string password;
        private string loginText;
        private string credentialreqtext;
        private string newregistrationtext;
        private string guestUserText;
        private string accessWithMindsphereText;
        private string orAccessWithText;
        private bool guestUserConfigured;
        /// <summary>
        /// Guards against starting a second auto-login loop while one is still running, since
        /// Appearing can fire again during it.
        /// </summary>
        private bool autoLoggingInProcess;

        public bool AutoLogin { get; private set; }
        public bool Interactive => !AutoLogin;

        /// <summary>
        /// In legacy mode these hold the configured guest account. enterAsDeviceGuest overwrites
        /// them with the derived device credentials.
        /// </summary>
        private string guest = string.Empty;
        private string guestPwd = string.Empty;

        public LoginPageViewModel(IAppCoreContext context)
            : base(context)
        {
            UsernameTitle = Catalog.GetValue("Username") + " (email)";
            PasswordTitle = Catalog.GetValue("Password");
            LoginText = Catalog.GetValue("Login");
            CredentialReqText = Catalog.GetValue("CredentialRequest");
            NewRegistrationText = Catalog.GetValue("NewRegistration");
            GuestUserText = Catalog.GetValue("GuestUser");
            AccessWithMindsphereText = Catalog.GetValue("AccessWithMindsphere");
            OrAccessWithText = Catalog.GetValue("OrAccessWithText");

            switch (Globals.AccessMode)
            {
                // For example, AccessMode "guest" with an empty GuestPSK gives missingGuestPSK, so
                // AutoLogin stays false and device guest entry is not attempted automatically.
                case "guest": _accessMode = !String.IsNullOrEmpty(Globals.GuestPSK) ? accessMode.guest : accessMode.missingGuestPSK; break;
                case "registration": _accessMode = accessMode.registration; break;
                case "registration+guest": _accessMode = !String.IsNullOrEmpty(Globals.GuestPSK) ? accessMode.registrationAndGuest : accessMode.missingGuestPSK; break;
                default: _accessMode = accessMode.legacy; break;
            }

            LoginCommand = ReactiveCommand.CreateFromTask(() => Login());
            LoginWithMindsphereCommand = ReactiveCommand.CreateFromTask(() => LoginWithMindsphere());
            CredentialReqCommand = ReactiveCommand.CreateFromTask(() => CredentialRequest());
            NewRegistrationCommand = ReactiveCommand.CreateFromTask(() => NewRegistration());
            EnterAsGuestCommand = ReactiveCommand.CreateFromTask(() => EnterAsGuest());

            guest = Config.GetConfigValue(Globals.ExternalUser);
            guestPwd = Config.GetConfigValue(Globals.ExternalUserPwd);
            // Device guest modes need no stored account. Every other mode offers guest access only
            // when both the configured user and password are non-empty.
            if (_accessMode == accessMode.guest || _accessMode == accessMode.registrationAndGuest)
                GuestUserConfigured = true;
            else
                GuestUserConfigured = !string.IsNullOrEmpty(guest) && !string.IsNullOrEmpty(guestPwd);

            firstAppear = true;

            // Only pure guest mode logs in without user interaction. registration+guest still
            // waits for a button press.
            AutoLogin = _accessMode == accessMode.guest;
        }

        private async Task EnterAsGuest()
        {
            // Every mode except legacy, including registration and an unresolved missingGuestPSK,
            // goes through device registration. Any failure there becomes a connection alert.
            if (_accessMode != accessMode.legacy)
            {
                try
                {
                    await enterAsDeviceGuest();
                }
                catch(Exception)
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckConnection"));
                }
            }
            else
            {
                Nostromo.Container.Default.Resolve<IDeviceHelper>().ClearBrowserCache();
                var loader = UserDialogs.Instance.Loading("");
                try
                {
                    // A null result means the login failed without an exception. No alert is shown
                    // then; the loader is only closed.
                    var res = await AppAuth.Login(guest, guestPwd);
                    if (res != null)
                    {
                        await NavigateToHomeAsGuest(loader);
                    }
                }
                catch(Exception)
                {
                    loader?.Dispose();
                    loader = null;
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckConnection"));
                }
                // The loader is disposed here whether or not navigation happened.
                loader?.Dispose();
                loader = null;
            }
        }

        public ICommand LoginCommand { get; set; }
        public ICommand LoginWithMindsphereCommand { get; set; }
        public ICommand CredentialReqCommand { get; set; }
        public ICommand NewRegistrationCommand { get; set; }
        public ICommand EnterAsGuestCommand { get; set; }

        public bool CanRegisterOrGuestAccess => LoginProvider.CanRegister || GuestUserConfigured;
        /// <summary>
        /// True only when the provider can register and guest access is also available.
        /// CanRegisterOrGuestAccess above needs just one of them.
        /// </summary>
        public bool CanRegisterAndGuestAccess => LoginProvider.CanRegister && GuestUserConfigured;
        /// <summary>
        /// Extra options are shown only under the default provider, and only when the SA4MS
        /// provider is enabled or guest access is configured.
        /// </summary>
        public bool HasAdditionalProvider => IsDefaultLoginProvider && (Globals.SA4MS_EnableMindsphereLoginProvider || this.GuestUserConfigured);
        public bool CanLoginWithMindsphere => Globals.SA4MS_EnableMindsphereLoginProvider;
        public bool IsDefaultLoginProvider => LoginProvider.Type == "default";
        public string UsernameTitle { get => usernameTitle; set => this.RaiseAndSetIfChanged(ref usernameTitle, value); }
        public string PasswordTitle { get => passwordTitle; set => this.RaiseAndSetIfChanged(ref passwordTitle, value); }
        public string Username { get => username; set => this.RaiseAndSetIfChanged(ref username, value); }
        public string Password { get => password; set => this.RaiseAndSetIfChanged(ref password, value); }
        public string LoginText { get => loginText; set => this.RaiseAndSetIfChanged(ref loginText, value); }
        public string CredentialReqText { get => credentialreqtext; set => this.RaiseAndSetIfChanged(ref credentialreqtext, value); }
        public string NewRegistrationText { get => newregistrationtext; set => this.RaiseAndSetIfChanged(ref newregistrationtext, value); }
        public string GuestUserText { get => guestUserText; set => this.RaiseAndSetIfChanged(ref guestUserText, value); }
        public string AccessWithMindsphereText { get => accessWithMindsphereText; set => this.RaiseAndSetIfChanged(ref accessWithMindsphereText, value); }
        public string OrAccessWithText { get => orAccessWithText; set => this.RaiseAndSetIfChanged(ref orAccessWithText, value); }
        public bool GuestUserConfigured { get => guestUserConfigured; set => this.RaiseAndSetIfChanged(ref guestUserConfigured, value); }

        public Task LoginWithMindsphere()
        {
            // If no SA4MS provider is registered, this passes null and Login falls back to the
            // default provider.
            var provider = Context.ResolveModule<LoginProviderManager>().AdditionalProviders.OfType<SA4MSLoginProvider>().FirstOrDefault();
            return Login(provider);
        }

        private async Task Login(ILoginProvider provider = null)
        {
            provider = provider ?? LoginProvider;

            // Empty fields are accepted only for non-default providers, compared
            // case-insensitively, since those collect credentials themselves.
            if ((!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password)) || !provider.Type.Equals("default", StringComparison.InvariantCultureIgnoreCase))
            {
                if (await LocalMachine.CheckConnectivity() != ConnectivityStatus.NotConnected)
                {
                    // The loader is handed to the provider, and the completion callback disposes
                    // it before handling the result.
                    var loaderDisposable = UserDialogs.Instance.Loading("");
                    // The username is trimmed and the password is passed unchanged. Success is
                    // reported by a non-null identity.
                    provider.BeginLoginProcess(Context, loaderDisposable, Username?.Trim(), Password, new Action<IUserIdentity, Exception>(async (userData, ex) =>
                    {
                        loaderDisposable.Dispose();

                        if (userData != null)
                        {
                        await PrivacyM.ShowPrivacy();
                        }
                        else
                        {
                            if (ex == null)
                                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckLoginData"));
                            else
                                await UserDialogs.Instance.AlertAsync(ex.Message, Catalog.GetValue("WrongLoginData"));
                        // The browser cache is cleared after every failed attempt, whether it
                        // failed with or without an exception.
                        Nostromo.Container.Default.Resolve<IDeviceHelper>().ClearBrowserCache();
                        }
                    }));
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckConnection"));
                }
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("InsertData"));
            }
        }

        private async Task NewRegistration()
        {
            Nostromo.Container.Default.Resolve<IDeviceHelper>().ClearBrowserCache();
            // The provider's registration flow can read the navigator from the context under this
            // key.
            Context.SetItem("NAVIGATOR", Navigator);
            LoginProvider.BeginRegistrationProcess(Context, async (success, identity, ex) =>
            {
                // A failure without an exception, or a success without an identity, ends silently.
                if (!success && ex != null)
                {
                    await UserDialogs.Instance.AlertAsync(ex.Message);
                    return;
                }

                if (identity != null)
                {
                    await PrivacyM.ShowPrivacy();
                    return;
                }
            });
        }

        private async Task CredentialRequest()
        {
            await Pages.NavigatePage("//requestCredentials", Navigator);
        }


        private bool firstAppear;
        public override async Task Appearing()
        {
            // The base class runs first, then the one-time logout and the configuration check.
            await base.Appearing();

            if (firstAppear)
            {
                // Logs out on the first appearance so the screen never starts with an earlier
                // session.
                AppAuth.Logout();
                firstAppear = false;

                if (_accessMode == accessMode.missingGuestPSK)
                {
                    // Falling back to legacy means later guest taps use the configured account
                    // instead of device registration.
                    _accessMode = accessMode.legacy;
                    await UserDialogs.Instance.AlertAsync("Wrong app configuration: Missing GUEST PSK");
                }
            }

            // The guard stops a second loop from starting if the page appears again while one is
            // already running.
            if (!autoLoggingInProcess && AutoLogin)
            {
                autoLoggingInProcess = true;
                await AutoConnectionLoop();
                autoLoggingInProcess = false;
            }
        }

        private async Task NavigateToHomeAsGuest(IDisposable loader)
        {
            // Polls every two seconds until the root page view model is available, with no limit
            // on attempts. The loader stays visible until then.
            var page = await Pages.GetPageViewModel("root");
            if (page != null)
            {
                loader?.Dispose();
                loader = null;
                await Navigator.SetNewRootAsync(page);
            }
            else
            {
                await Task.Delay(2000);
                await NavigateToHomeAsGuest(loader);
            }
        }


        private async Task enterAsDeviceGuest()
        {
            using (var loader = UserDialogs.Instance.Loading(""))
            {
                // A missing key or a non-string value both count as empty, and then the device is
                // registered again.
                var currentGuestDeviceId = Xamarin.Forms.Application.Current.Properties.ContainsKey("guest_deviceId") ? Xamarin.Forms.Application.Current.Properties["guest_deviceId"] as string ?? "" : "";
                var currentGuestDeviceKey = Xamarin.Forms.Application.Current.Properties.ContainsKey("guest_deviceKey") ? Xamarin.Forms.Application.Current.Properties["guest_deviceKey"] as string ?? "" : "";

                if (string.IsNullOrEmpty(currentGuestDeviceId) || string.IsNullOrEmpty(currentGuestDeviceKey))
                {
                    // The new device id is a GUID in "N" format, 32 hex digits with no hyphens.
                    // The token is SHA256 of id + current UTC date as yyyyMMdd + GuestPSK, so it
                    // is only valid on that UTC day.
                    var name = Guid.NewGuid().ToString("N");
                    var res = await Context.ResolveModule<IRestAppModule>().Post("/device_registration", new
                    {
                        deviceId = name,
                        token = SecurityHelper.SHA256(name + DateTime.UtcNow.Date.ToString("yyyyMMdd") + Globals.GuestPSK),
                        deviceOs = Device.RuntimePlatform
                    });
                    if (!res.Success)
                    {
                        // A transport exception is thrown as it is; otherwise the status code and
                        // body form the message. Either way the caller shows a connection alert.
                        if (res.Exception != null) throw res.Exception;
                        else throw new Exception(res.StatusCode + " - " + res.Content);
                    }
                    var contentObj = res.ContentAs<JObject>();
                    Xamarin.Forms.Application.Current.Properties["guest_deviceId"] = currentGuestDeviceId = contentObj["id"].ToString();
                    Xamarin.Forms.Application.Current.Properties["guest_deviceKey"] = currentGuestDeviceKey = contentObj["key"].ToString();
                    // Saved right away, so later launches reuse this registration instead of
                    // creating a new device.
                    await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                }

                guest = currentGuestDeviceId;
                // The password is never stored. It is rebuilt each time as SHA256 of the device
                // key + GuestPSK, so a change of PSK changes it.
                guestPwd = SecurityHelper.SHA256(currentGuestDeviceKey + Globals.GuestPSK);

                Nostromo.Container.Default.Resolve<IDeviceHelper>().ClearBrowserCache();
                var result = await AppAuth.Login(guest, guestPwd);
                if (result != null)
                {
                    await PrivacyM.ShowPrivacy();
                }
                else
                {
                    // Throwing here sends a rejected login through the same alert-and-retry path
                    // as network errors.
                    throw new Exception("invalid login");
                }
            }
        }

        /// <summary>
        /// Retries through recursion until a device guest login succeeds. Each failure is logged,
        /// followed by a one-second wait and an alert that must be dismissed before the next try.
        /// </summary>
        private async Task AutoConnectionLoop()
        {
            try
            {
                await enterAsDeviceGuest();
            }
            catch (Exception ex)
            {
                logger.Log(AppCore.Logging.LogLevel.Error, () => $"AutoConnectionLoop: {ex}", null);
                await Task.Delay(1000);
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CheckConnection"));
                await AutoConnectionLoop();
            }
        }
    }

}
