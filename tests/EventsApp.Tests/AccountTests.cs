/*
 * Drives the running app through its text screen to check login, privacy acceptance, guest access,
 * the external sign-in providers, registration, password change and recovery, language, the about
 * page and logout. Each test reaches its starting page through the private helpers: Splash resets
 * navigation on the UI thread, LoginPage and Login build on it, and AcceptPrivacy and Menu answer
 * the pages that follow. The tests share one App, one server and the static Globals, so the guest
 * and provider tests save the values they change and put them back in a finally block. Accounts
 * whose password a test changes are created fresh through the server's registration endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using AppCore.Interfaces;
using EventsApp.Core;
using EventsApp.Core.Interfaces;
using EventsApp.LoginProviders;
using Nostromo;
using Nostromo.Interfaces;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>
    /// The "app" collection makes xUnit run these tests one after another with one shared
    /// AppFixture, so each test starts from whatever screen and user the previous one left.
    /// </summary>
    [Collection("app")]
    public class AccountTests
    {
        readonly AppFixture app;
        IAppCoreContext Context => App.MainContext;
        /// <summary>
        /// Resolved again on each access; the provider tests change this shared manager and must
        /// restore it for later tests.
        /// </summary>
        LoginProviderManager Providers => Context.ResolveModule<LoginProviderManager>();

        public AccountTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Logs out and runs the splash again, as the menu's logout does; returns the login screen.</summary>
        string LoginPage()
        {
            // The default logout clears the user, so the start sequence falls through to the login
            // form.
            Splash();
            return app.WaitFor("[button] LOGIN");
        }

        /// <summary>
        /// Runs on the UI thread and blocks until the new root is set, so the caller's next WaitFor
        /// sees the new page; with logout false the stored user stays, as on a restart.
        /// </summary>
        void Splash(bool logout = true)
        {
            Platform.Invoke(async () =>
            {
                // Pages or dialogs left open by an earlier test would stay above the new root, so
                // every modal is popped first.
                while (app.App.MainPage.Navigation.ModalStack.Count > 0)
                    await app.App.MainPage.Navigation.PopModalAsync();
                if (logout)
                    Context.ResolveModule<AppAuthModule>().Logout();
                await ((IPageNavigator)app.App).SetNewRootAsync(Build.ViewModel(() => new SyncPageViewModel(Context)));
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Goes through LoginPage, so a user already logged in is logged out before the form is
        /// filled.
        /// </summary>
        void Login(string user, string password)
        {
            LoginPage();
            app.Type("USERNAME", user);
            app.Type("PASSWORD", password);
            app.Tap("[button] LOGIN");
        }

        /// <summary>
        /// The two privacy texts come one after the other and each needs its own Accept; waiting
        /// for the home tabs makes the helper return only once login has finished.
        /// </summary>
        void AcceptPrivacy()
        {
            app.WaitFor("We keep your name");
            app.Tap("[button] Accept");
            app.WaitFor("The app is for the participants");
            app.Tap("[button] Accept");
            app.WaitFor("[tab*]");
        }

        /// <summary>Opens the burger menu of the home page and taps its row.</summary>
        void Menu(string row)
        {
            var screen = app.WaitFor("[toolbar]");
            // Takes the number of the last numbered toolbar element, the burger here; Last throws
            // if the screen has no numbered toolbar element.
            var burger = Regex.Matches(screen, @"(\d+)\. \[toolbar\]").Last().Groups[1].Value;
            Screen.Execute("tap " + burger);
            app.Tap("[row] " + row);
        }

        /// <summary>Types into the entry of the form row showing the label.</summary>
        void Field(string label, string value)
        {
            // Form rows put their entry two elements after the row label, whereas AppFixture.Type
            // uses the next element.
            Screen.Execute($"type {app.Number("[row] " + label) + 2} {value}");
        }

        /// <summary>The web view's sign-in form sent with the user's credentials.</summary>
        void SignInOnTheWebPage(string user, string password)
        {
            // The values go into the form-encoded body as they are, so they must not contain '&'
            // or '='.
            Screen.Execute($"type {app.Number("[web]")} username={user}&password={password}");
        }

        (string user, string password) RegisteredUser()
        {
            // Eight hex digits of a new GUID give a user name no earlier run has used, so
            // registration never meets the existing e-mail check.
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using var http = new HttpClient();
            // Throws if the server refuses, so a failed registration stops the test here rather
            // than at the login.
            http.PostAsJsonAsync(app.Server.Url + "/registration", new { UserName = name + "@example.org", Password = "start1234", Name = "Test", Surname = "User", Email = name + "@example.org" })
                .GetAwaiter().GetResult().EnsureSuccessStatusCode();
            return (name + "@example.org", "start1234");
        }

        [Fact]
        public void LoginShowsTheServersPrivacyTextsAndRemembersThemAccepted()
        {
            Login("mario", "mario123");
            AcceptPrivacy();
            Assert.Equal("u1", Context.UserIdentity.UserIdentifier);
            // The two Accept taps leave two entries in the persisted "privacyaccepted" list.
            Assert.Equal(2, Context.ResolveModule<IPersistenceAppModule>().GetObject<List<string>>("privacyaccepted").Count);
            // The next start finds both texts accepted and goes straight home.
            Splash(logout: false);
            // Without logout the restart keeps mario logged in; reaching the home page with no
            // privacy page shows the stored acceptance was used.
            Assert.DoesNotContain("PRIVACY", app.WaitFor("Room booking"));
        }

        [Fact]
        public void AWrongPasswordAndADeclinedPrivacyStayAtTheLogin()
        {
            // The wrong password brings up the error dialog; afterwards the same form is reused
            // with only the password retyped.
            Login("mario", "wrong");
            app.WaitFor("Check your user name and password");
            app.Tap("[OK]");
            app.Type("PASSWORD", "mario123");
            app.Tap("[button] LOGIN");
            app.WaitFor("We keep your name");
            app.Tap("[button] Decline");
            app.WaitFor("[button] LOGIN");
            // The login page logs the user out as it appears.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Context.UserIdentity == null, 5000));
        }

        [Fact]
        public void AGuestDeviceRegistersOnceAndLogsInWithItsKey()
        {
            // Both values are static and shared by the whole collection, so they are saved here
            // and restored in finally.
            var (mode, psk) = (Globals.AccessMode, Globals.GuestPSK);
            try
            {
                Globals.AccessMode = "guest";
                Globals.GuestPSK = "events-guest-psk";
                Splash();
                AcceptPrivacy();
                // The first start keeps a generated device id in the application properties, and
                // the guest's user name is that id.
                var id = (string)Xamarin.Forms.Application.Current.Properties["guest_deviceId"];
                Assert.Equal(id, Context.UserIdentity.UserName);
                // A second start with logout must reuse the stored id, so the same guest identity
                // comes back.
                Splash();
                AcceptPrivacy();
                Assert.Equal(id, Context.UserIdentity.UserName);
            }
            finally
            {
                (Globals.AccessMode, Globals.GuestPSK) = (mode, psk);
            }
        }

        [Fact]
        public void AGuestModeWithoutPskWarnsAndTheConfiguredGuestGoesStraightHome()
        {
            var (mode, psk) = (Globals.AccessMode, Globals.GuestPSK);
            try
            {
                Globals.AccessMode = "guest";
                // With an empty key the app warns, then offers a configured guest account, which
                // the seed gives the identifier u4.
                Globals.GuestPSK = "";
                Splash();
                app.WaitFor("Missing GUEST PSK");
                app.Tap("[OK]");
                app.Tap("[button] GUEST USER");
                app.WaitFor("[tab*]");
                Assert.Equal("u4", Context.UserIdentity.UserIdentifier);
            }
            finally
            {
                (Globals.AccessMode, Globals.GuestPSK) = (mode, psk);
            }
        }

        [Fact]
        public void TheIdentityServiceSignsInAndA401RefreshesTheTokenOnce()
        {
            var manager = Providers;
            var before = manager.DefaultProvider;
            try
            {
                // First throws if no SAIdentityLoginProvider is among the additional providers.
                manager.DefaultProvider = manager.AdditionalProviders.OfType<SAIdentityLoginProvider>().First();
                LoginPage();
                app.Tap("[button] LOGIN");
                SignInOnTheWebPage("anna", "anna123");
                AcceptPrivacy();
                Assert.Equal("u2", Context.UserIdentity.UserIdentifier);

                // A token the server doesn't know: the 401 refreshes it with the stored refresh token.
                var token = manager.ReadAccessToken();
                // An appended character makes a token the server rejects, while the refresh token
                // stays valid.
                manager.StoreJWTToken(token + "x", manager.ReadRefreshToken());
                // The request gets a 401, refreshes with the stored refresh token and retries;
                // Success plus a changed access token show both steps ran.
                var reply = Context.ResolveModule<IRestAppModule>().Get("/validate/").GetAwaiter().GetResult();
                Assert.True(reply.Success);
                Assert.NotEqual(token, manager.ReadAccessToken());
            }
            finally
            {
                manager.DefaultProvider = before;
            }
        }

        [Fact]
        public void TheGenericWebProviderSignsInThroughTokenTransform()
        {
            var manager = Providers;
            var before = manager.DefaultProvider;
            try
            {
                manager.DefaultProvider = manager.AdditionalProviders.OfType<WebBrowserRedirectionLoginProvider>().First();
                LoginPage();
                app.Tap("[button] LOGIN");
                SignInOnTheWebPage("staff", "staff123");
                AcceptPrivacy();
                Assert.Equal("u3", Context.UserIdentity.UserIdentifier);
            }
            finally
            {
                manager.DefaultProvider = before;
            }
        }

        [Fact]
        public void MindsphereSignsInAndItsTokenIsTransformed()
        {
            var manager = Providers;
            // The provider list and the four Mindsphere settings are captured as one tuple and
            // assigned back together in finally.
            var before = (manager.AdditionalProviders, Globals.SA4MS_EnableMindsphereLoginProvider, Globals.SA4MS_AppTenant, Globals.SA4MS_AppInternalName, Globals.SA4MS_Region);
            try
            {
                (Globals.SA4MS_EnableMindsphereLoginProvider, Globals.SA4MS_AppTenant, Globals.SA4MS_AppInternalName, Globals.SA4MS_Region) = (true, "acme", "events", "eu1");
                // With only this provider left, the login page offers the MINDSPHERE entry tapped
                // next.
                manager.AdditionalProviders = new ILoginProvider[] { new SA4MSLoginProvider("acme") };
                LoginPage();
                app.Tap("MINDSPHERE");
                SignInOnTheWebPage("mario", "mario123");
                AcceptPrivacy();
                Assert.Equal("u1", Context.UserIdentity.UserIdentifier);
            }
            finally
            {
                (manager.AdditionalProviders, Globals.SA4MS_EnableMindsphereLoginProvider, Globals.SA4MS_AppTenant, Globals.SA4MS_AppInternalName, Globals.SA4MS_Region) = before;
            }
        }

        [Fact]
        public void RegisterChecksThePasswordRuleAndAnExistingUserThenCreatesTheUser()
        {
            var email = "r" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
            LoginPage();
            app.Tap("[button] NEW REGISTRATION");
            // A seeded address with a short password shows the order of checks: the password rule
            // is reported first, the existing e-mail only once the password passes.
            Field("EMAIL", "mario.rossi@example.org");
            Field("NAME", "Rita");
            Field("SURNAME", "Neri");
            Field("PASSWORD", "short");
            Field("REPEAT PASSWORD", "short");
            app.Tap("[button] SAVE");
            app.WaitFor("At least 8 characters, with letters and digits");
            app.Tap("[OK]");
            Field("PASSWORD", "rita12345");
            Field("REPEAT PASSWORD", "rita12345");
            app.Tap("[button] SAVE");
            app.WaitFor("A user with this e-mail already exists");
            app.Tap("[OK]");
            // Only the e-mail changes; the other entries keep what was typed above.
            Field("EMAIL", email);
            app.Tap("[button] SAVE");
            app.WaitFor("You are registered");
            app.Tap("[OK]");
            app.Home(email, "rita12345");
            Assert.Equal(email, Context.UserIdentity.UserName);
        }

        [Fact]
        public void ChangePasswordChecksTheOldOneOnTheServer()
        {
            // A new account, so changing its password leaves the seeded users as other tests
            // expect them.
            var (user, password) = RegisteredUser();
            app.Home(user, password);
            Menu("Change password");
            app.WaitFor("Choose a new password");
            Field("OLD PASSWORD", "wrong1234");
            Field("NEW PASSWORD", "better123");
            Field("REPEAT PASSWORD", "better123");
            app.Tap("[button] SAVE");
            app.WaitFor("The old password is wrong");
            app.Tap("[OK]");
            Field("OLD PASSWORD", password);
            app.Tap("[button] SAVE");
            app.WaitFor("Your password has been changed");
            app.Tap("[OK]");
            // Login logs out first, so the new password is checked against the server from the
            // login page.
            Login(user, "better123");
            AcceptPrivacy();
            Assert.Equal(user, Context.UserIdentity.UserName);
        }

        [Fact]
        public void RequestCredentialsReplacesThePasswordOfAKnownEmail()
        {
            // A new account, since the request replaces its password.
            var (user, password) = RegisteredUser();
            LoginPage();
            app.Tap("[button] CREDENTIAL REQUEST");
            app.WaitFor("Enter the e-mail address");
            app.Type("YOUR E-MAIL", "nobody@example.org");
            app.Tap("[button] Send");
            app.WaitFor("E-mail address not found");
            app.Tap("[OK]");
            app.Type("YOUR E-MAIL", user);
            app.Tap("[button] Send");
            app.WaitFor("Your credentials have been sent to your e-mail");
            app.Tap("[OK]");
            using var http = new HttpClient();
            // The old password is tried directly on the server; WRONGCREDENTIALS in the reply
            // shows it was replaced.
            var reply = http.PostAsJsonAsync(app.Server.Url + "/auth/", new { username = user, password, remember = false }).GetAwaiter().GetResult();
            Assert.Contains("WRONGCREDENTIALS", reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void ChangeLanguageReloadsTheRootInTheNewChannel()
        {
            app.Home("anna", "anna123");
            // Menu rows follow the language, so after switching the same row is found by its
            // Italian label.
            Menu("Language");
            app.Tap("[ITALIANO]");
            app.WaitFor("Prenotazione sale");
            Menu("Lingua");
            app.Tap("[ENGLISH]");
            app.WaitFor("Room booking");
        }

        [Fact]
        public void AboutShowsTheServer()
        {
            app.Home("mario", "mario123");
            Menu("About");
            // The server shows after seven taps, which also turn the developer mode on.
            for (int i = 0; i < 7; i++)
                app.Tap("EventsApp | ");
            app.WaitFor(app.Server.Url);
            // DeveloperMode is a static global the taps switched on; resetting it keeps later
            // tests in normal mode.
            Globals.DeveloperMode = false;
        }

        [Fact]
        public void LogOutGoesBackToTheSplashAndClearsTheToken()
        {
            app.Home("mario", "mario123");
            Menu("Log out");
            app.WaitFor("[button] LOGIN");
            // Logout clears the stored access token, so reading it gives null or empty.
            Assert.True(string.IsNullOrEmpty(Providers.ReadAccessToken()));
        }

    }
}
