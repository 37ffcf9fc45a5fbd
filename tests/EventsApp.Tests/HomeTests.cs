/*
 * Runs the app against its test server and checks the home tabs, the burger menu, list cells and
 * their routes, pages updated by the server, the hub across pause and resume, notifications,
 * gallery sharing, HTML and web-app pages served locally, and the offline toast. Told catches the
 * notices that device services report on Screen.Noticed. TapIdle waits until the shown view model
 * stops being busy. Current and Find walk the Xamarin.Forms page tree on the UI thread through
 * OnUi. Admin changes server data through its admin API. The second class needs only the server:
 * it builds app contexts with TestApp.Bootstrap and drives the page-cache and language modules
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EventsApp.Core;
using EventsApp.Core.Modules;
using EventsApp.Core.ViewModels;
using EventsApp.Devices;
using EventsApp.Host;
using EventsApp.Views;
using Microsoft.AspNetCore.SignalR.Client;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace EventsApp.Tests
{
    [Collection("app")]
    public class HomeTests
    {
        readonly AppFixture app;
        /// <summary>
        /// One HttpClient is shared by all tests and helpers, so no test sets default headers on
        /// it; each request adds its own.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        public HomeTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Runs the act and waits for the notice a device service shows for it.</summary>
        static string Told(Action act, string text)
        {
            // The handler and the poll both take a lock on this list, since notices can be added
            // while the test thread reads it.
            var told = new List<string>();
            Action<string> noticed = n => { lock (told) told.Add(n); };
            // Subscribes before running the act, so a notice raised during the act itself is not
            // missed.
            Screen.Noticed += noticed;
            try
            {
                act();
                var until = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < until)
                {
                    lock (told)
                    {
                        // Returns the whole first notice that holds `text`, so callers can compare
                        // its exact wording. It polls every 50 ms for up to 10 seconds.
                        var line = told.FirstOrDefault(n => n.Contains(text));
                        if (line != null)
                            return line;
                    }
                    Thread.Sleep(50);
                }
                throw new TimeoutException($"not told \"{text}\": {string.Join(" / ", told)}");
            }
            finally
            {
                // Unsubscribes in every case, including a timeout, so later tests do not collect
                // notices into this list.
                Screen.Noticed -= noticed;
            }
        }

        /// <summary>
        /// Taps once the page shown is done loading: a page busy loading ignores taps, and a person
        /// waits for its loader to go.
        /// </summary>
        void TapIdle(string text)
        {
            app.WaitFor(text);
            var until = DateTime.UtcNow.AddSeconds(15);
            // If the shown page's binding context is not a BaseViewModel, Current returns null and
            // the page counts as idle. After 15 seconds the tap is made anyway.
            while (Current<BaseViewModel>()?.IsBusy == true && DateTime.UtcNow < until)
                Thread.Sleep(50);
            app.Tap(text);
        }

        string Get(string path) => http.GetStringAsync(app.Server.Url + path).GetAwaiter().GetResult();

        /// <summary>Replaces a page on the server as its admin does (the server then sends PageUpdated).</summary>
        void Post(string id, string json) => Admin($"pages/{id}?channel=en", json);

        /// <summary>
        /// Sends the JSON with the admin key header and fails the test unless the server answers
        /// with a success status.
        /// </summary>
        void Admin(string path, string json)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{app.Server.Url}/admin/{path}")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-AUTH", "events-api-key");
            Assert.True(http.SendAsync(request).GetAwaiter().GetResult().IsSuccessStatusCode);
        }

        /// <summary>
        /// Runs on the UI thread and, from the main page, steps into the top modal page, a
        /// navigation page's current page, or a tabbed page's current page, until none applies. The
        /// modal check compares against the page itself so a page that is its own top modal does
        /// not loop. The result is the leaf page's binding context as T, or null if it is another
        /// type.
        /// </summary>
        static T Current<T>() where T : class => OnUi(() =>
        {
            Page page = Application.Current.MainPage;
            while (true)
            {
                if (page.Navigation.ModalStack.LastOrDefault() is Page modal && page != modal)
                    page = modal;
                else if (page is NavigationPage nav)
                    page = nav.CurrentPage;
                else if (page is TabbedPage tabs)
                    page = tabs.CurrentPage;
                else
                    break;
            }
            return page.BindingContext as T;
        });

        [Fact]
        public void TheHomeTabsAreTheMainPagesButtonsShownByTheirIcons()
        {
            app.Home();
            // "[tab*]" marks the selected tab, so the home tab must be selected on arrival.
            var screen = app.WaitFor("[tab*] {{fal-home}}");
            Assert.Contains("[tab] {{fal-calendar}}", screen);
            Assert.Contains("== HOME ==", screen);
            app.Tap("[tab] {{fal-bullhorn}}");
            Assert.Contains("[tab*] {{fal-bullhorn}}", app.WaitFor("== NEWS =="));
        }

        [Fact]
        public void TheBurgerMenuIsThePopupOfTheServersMenuPage()
        {
            app.Home();
            app.Tap("[toolbar] {{fal-bars}}");
            var screen = app.WaitFor("== MENU ==");
            Assert.Contains("[row] Change password", screen);
            app.Tap("[row] Home");
            app.WaitFor("[tab*] {{fal-home}}");
            // Renders the screen again after the tap, so the check proves the menu popup was
            // closed, not just covered.
            Assert.DoesNotContain("== MENU ==", Screen.Render());
        }

        [Fact]
        public void AListPageShowsEveryCellKindAndFollowsEveryRouteForm()
        {
            app.Home();
            TapIdle("All kinds of cells and links");
            var screen = app.WaitFor("[row] Cells");
            // Each entry names one cell kind the server's page uses, so a kind that fails to
            // render is missing from the screen.
            foreach (var cell in new[] { "[row] Cells", "(ImageCellView)", "(ImageAutoSizeCellView)", "Image and text: venues", "[row] Check field", "Section", "(ListSeparatorView)", "[row] Carousel" })
                Assert.Contains(cell, screen);

            // The external map route is not shown on screen. The device service reports it as a
            // notice with the coordinates it was given.
            Assert.Equal("Maps app: 45.521, 9.092", Told(() => TapIdle("(external:map)"), "Maps app"));
            Assert.Equal("Opens https://example.org/map", Told(() => TapIdle("Browser (external:)"), "Opens"));
            TapIdle("Alert (alert:)");
            app.WaitFor("Doors open at 8:30");
            app.Tap("[OK]");
            TapIdle("Video (video:)");
            app.WaitFor("https://example.org/opening.mp4");
            // The video page closes with its toolbar cross, returning to the list for the next
            // route.
            app.Tap("[toolbar] {{fal-times}}");
            TapIdle("In-app page (internal:info)");
            app.WaitFor("== INFORMATION ==");
        }

        [Fact]
        public void ACarouselButtonFollowsItsRoute()
        {
            app.Home();
            TapIdle("All kinds of cells and links");
            TapIdle("[tap] Gallery");
            app.WaitFor("== GALLERY ==");
        }

        [Fact]
        public void TheAppLauncherOpensTheAppAndAVenueMapGivesDirectionsToTheAddress()
        {
            app.Home();
            TapIdle("All kinds of cells and links");
            // The app launcher reports the geo URI it opens the app with, again as a notice.
            Assert.Equal("Opens the app for geo:45.5210,9.0920", Told(() => TapIdle("App launcher"), "Opens the app"));
            // The events server geocodes the address; the maps app is asked for directions to the place found.
            Assert.Equal("Maps app: 45.521, 9.092 (45.521, 9.092), driving directions", Told(() => TapIdle("(external:venuemap)"), "Maps app"));
        }

        [Fact]
        public void AnOverrideChannelCellOpensTheHomeInItsLanguage()
        {
            app.Home();
            // Resolved before the try, so the finally block can restore the channel even if the
            // page never appears.
            var pages = App.MainContext.ResolveModule<AppPagesModule.AppPagesModule>();
            try
            {
                TapIdle("All kinds of cells and links");
                TapIdle("Home in Italian (override-channel)");
                app.WaitFor("Prenotazione sale");
                Assert.Equal("it", pages.CurrentChannel);
            }
            finally
            {
                // The app is shared by the whole collection, so the channel is set back to English
                // and both override items are cleared for the tests that follow.
                pages.CurrentChannel = "en";
                App.MainContext.SetItem("override-channel", null);
                App.MainContext.SetItem("override-lang", null);
            }
        }

        [Fact]
        public void APageTheServerChangesIsFetchedAgainWithTheNewBadgeOnTheChangedCell()
        {
            app.Home();
            // The page as its admin wrote it: without the "lastUpdate" the server stamps on its cells.
            var home = JsonNode.Parse(Get("/pages/home?channel=en"));
            foreach (var cell in home["Payload"]["cells"].AsArray())
                cell.AsObject().Remove("lastUpdate");
            // The admin form of the page is kept, so the finally block can put it back.
            var original = home.ToJsonString();
            // Before any change, the Agenda row carries no "new" badge.
            Assert.DoesNotContain("fas-circle", app.WaitFor("[row] Agenda"));
            // The server's page times are whole seconds: the change comes a second after this first look.
            Thread.Sleep(1100);
            try
            {
                // Posts the agenda page back unchanged, which is enough to give it a newer time on
                // the server.
                Post("agenda", Get("/pages/agenda?channel=en"));
                // The second cell's title is changed. The updated title on screen shows the home
                // page was fetched again.
                home["Payload"]["cells"][1]["title"] = "Room booking (2 free)";
                Post("home", home.ToJsonString());
                var screen = app.WaitFor("Room booking (2 free)");
                // The Agenda cell now carries the badge, because its page is newer than when the
                // app last looked.
                Assert.Contains("[row] Agenda | [[fal-arrow-circle-right]] | [[fas-circle]]", screen);
            }
            finally
            {
                Post("home", original);
            }
        }

        [Fact]
        public void TheHubIsLeftWhileTheAppSleepsAndJoinedAgainOnResume()
        {
            app.Home();
            var hub = App.MainContext.ResolveModule<Hubs.SignalrHubModule>()["RealtimeHub"];
            // Polls the hub state for up to 15 seconds and then asserts it, so a state never
            // reached fails with both values shown.
            void Until(HubConnectionState state)
            {
                var until = DateTime.UtcNow.AddSeconds(15);
                while (hub.State != state && DateTime.UtcNow < until)
                    Thread.Sleep(50);
                Assert.Equal(state, hub.State);
            }
            Until(HubConnectionState.Connected);
            // OnPause runs the app's going-to-sleep path, after which the hub is expected to
            // disconnect.
            MainActivity.OnPause().GetAwaiter().GetResult();
            try
            {
                Until(HubConnectionState.Disconnected);
            }
            finally
            {
                // Resume runs even when the disconnect check fails, so the shared app is never
                // left paused.
                MainActivity.OnResume().GetAwaiter().GetResult();
            }
            Until(HubConnectionState.Connected);
        }

        [Fact]
        public void AnAnnouncementOpensItsDetail()
        {
            app.Home();
            app.Tap("[tab] {{fal-bullhorn}}");
            TapIdle("Shuttle bus");
            var screen = app.WaitFor("A shuttle runs every 20 minutes from the railway station.");
            // The announcement detail is shown without the tab bar.
            Assert.DoesNotContain("[tab", screen);
        }

        [Fact]
        public void TheNotificationInboxListsMarksReadAndFollowsARoute()
        {
            app.Home("anna", "anna123");
            app.Tap("[toolbar] {{fal-bell}}");
            var screen = app.WaitFor("The programme of the second day is online.");
            // Only some of Anna's notifications are listed; this one is expected to be absent.
            Assert.DoesNotContain("Your meeting room request", screen);
            TapIdle("The programme of the second day");
            app.WaitFor("== AGENDA ==");
            // Reading the inbox from the server afterwards shows that following a notification
            // marked it read.
            Assert.Contains("\"IsRead\":true", Notifications("anna", "anna123"));
        }

        string Notifications(string user, string password)
        {
            // Logs in through /auth/ to get a UserToken. The JSON body is built by interpolation,
            // so user and password must not contain quotes or backslashes.
            var token = System.Text.Json.JsonDocument.Parse(http.PostAsync(app.Server.Url + "/auth/",
                new StringContent($"{{\"username\":\"{user}\",\"password\":\"{password}\"}}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult()
                .Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.GetProperty("UserToken").GetString();
            var request = new HttpRequestMessage(HttpMethod.Get, app.Server.Url + "/notifications?channel=en");
            request.Headers.Add("Authorization", "Bearer " + token);
            return http.SendAsync(request).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        [Fact]
        public void APushReceivedInTheBackgroundOpensItsRouteWhenTapped()
        {
            app.Home();
            var push = Nostromo.Container.Default.Resolve<NotificationService>();
            // Waits up to 10 seconds until push registration includes the "user_u1" tag, since a
            // push sent earlier could not reach the device.
            Assert.True(SpinWait.SpinUntil(() => push.RegisteredTags?.Contains("user_u1") == true, 10000));
            // "leave" sends the app to the background, so the push arrives as a notification
            // rather than in the app.
            Screen.Execute("leave");
            string shown;
            try
            {
                // Anna's push, sent first, would be shown first had it reached this device.
                shown = Told(() =>
                {
                    Admin("notifications", "{\"UserId\":\"u2\",\"Title\":\"For Anna\",\"ShortTitle\":\"Anna\",\"RouteTo\":\"agenda\"}");
                    Admin("notifications", "{\"UserId\":\"u1\",\"Title\":\"New photos\",\"ShortTitle\":\"Gallery\",\"RouteTo\":\"gallery\"}");
                }, "Notification");
            }
            catch
            {
                // On any failure the app is brought back to the foreground before the exception
                // goes on, keeping the shared app usable.
                Screen.Execute("return");
                throw;
            }
            // "notification" taps the notification that was shown, which should open its route.
            Screen.Execute("notification");
            app.WaitFor("== GALLERY ==");
            Assert.Equal("Notification [default] Gallery: New photos", shown);
        }

        [Fact]
        public void TheGalleryGridOpensTheCarouselWhichSharesThePhoto()
        {
            app.Home();
            TapIdle("[row] Gallery");
            TapIdle("[tap] (CachedImage)");
            app.WaitFor("[canvas] [[fal-share]]");
            Assert.StartsWith("Shared", Told(() => app.Tap("[canvas] [[fal-share]]"), "Shared"));
            // Sharing writes the photo into ShareService.Folder before the share notice is given.
            Assert.True(File.Exists(Path.Combine(ShareService.Folder, "photo.png")));
        }

        [Fact]
        public void AnHtmlPageHasItsContentsKeysAsLocalFilesAndTheAppCss()
        {
            app.Home();
            app.Tap("[tab] {{fal-info-circle}}");
            app.WaitFor("== INFORMATION ==");
            var page = Current<HtmlWebPageViewModel>();
            // The content module maps the server path of the image to the local file the HTML is
            // expected to use.
            var local = App.MainContext.ResolveModule<AppCore.Interfaces.IAppContentModule>().GetLocalPath("/images/header.png");
            Assert.Contains($"href=\"{InternalServerModule.RootUri}/appstyle.css\"", page.HtmlContent);
            // The image source is relative to the page's ContentsPath, so the HTML loads the local
            // copy of the file.
            Assert.Contains($"<img src=\"{Path.GetRelativePath(page.ContentsPath, local)}\"", page.HtmlContent);
            Assert.True(File.Exists(local));
        }

        [Fact]
        public void TheWebAppIsServedLocallyWithTheAppStyleAndCallsTheAppThroughTheBridge()
        {
            app.Home();
            TapIdle("[row] Web app");
            var screen = app.WaitFor("/webapps/standfinder/index.html?hall=1");
            var url = InternalServerModule.RootUri + "/webapps/standfinder/index.html";
            // The app starts its server on coming to the foreground: it may take a moment.
            var page = Retry(() => http.GetAsync(url).GetAwaiter().GetResult());
            Assert.Contains("<title>Stand finder</title>", page.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var again = new HttpRequestMessage(HttpMethod.Get, url);
            // Sends the ETag back as If-None-Match; the unchanged file must answer 304 without a
            // body.
            again.Headers.TryAddWithoutValidation("If-None-Match", page.Headers.GetValues("ETag").Single());
            Assert.Equal(HttpStatusCode.NotModified, http.SendAsync(again).GetAwaiter().GetResult().StatusCode);
            var part = new HttpRequestMessage(HttpMethod.Get, url);
            // The byte range 0–9 is inclusive, so a 206 answer carries exactly 10 bytes.
            part.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 9);
            var partial = http.SendAsync(part).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
            Assert.Equal(10, partial.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult().Length);
            Assert.Contains("a { color: #00646E; }", http.GetStringAsync(InternalServerModule.RootUri + "/appstyle.css").GetAwaiter().GetResult(), StringComparison.OrdinalIgnoreCase);
            // A font file with arbitrary bytes is placed in a new temp folder. The font endpoint
            // must return it byte for byte when asked for "PrimaryRegular".
            var fonts = Directory.CreateTempSubdirectory().FullName;
            var font = new byte[] { 0, 1, 0, 0, 42 };
            File.WriteAllBytes(Path.Combine(fonts, "Primary-Regular.ttf"), font);
            Environment.SetEnvironmentVariable("EVENTSAPP_FONTS_DIR", fonts);
            try
            {
                Assert.Equal(font, http.GetByteArrayAsync(InternalServerModule.RootUri + "/font?name=PrimaryRegular").GetAwaiter().GetResult());
            }
            finally
            {
                // The folder setting is cleared even on failure, so later font requests use the
                // app's own fonts.
                Environment.SetEnvironmentVariable("EVENTSAPP_FONTS_DIR", null);
            }

            // The page tree is walked on the UI thread to reach the web view that hosts the web
            // app.
            var view = OnUi(() => Find<HybridWebView>(Application.Current.MainPage));
            var injected = new TaskCompletionSource<string>();
            // Captures the first script the view is asked to run, which is the bridge's answer.
            view.JavaScriptLoadRequested = (s, script) => injected.TrySetResult(script);
            // Feeds the view a bridge message as its page would send it: a "rest" call for the
            // news with callback id 3. The answer must call NativeFuncs[3] with the news data.
            Platform.Invoke(() => { view.MessageReceived("{\"a\":\"rest\",\"d\":{\"Url\":\"announcements/news?channel=en\",\"Method\":\"GET\"},\"c\":3}"); return Task.CompletedTask; }).GetAwaiter().GetResult();
            Assert.True(injected.Task.Wait(10000));
            Assert.StartsWith("NativeFuncs[3](", injected.Task.Result);
            Assert.Contains("Shuttle bus", injected.Task.Result);
        }

        static T Retry<T>(Func<T> f)
        {
            // Catches HttpRequestException only while i < 50, sleeping 100 ms each time, so about
            // five seconds of attempts are made before the 51st failure is thrown.
            for (var i = 0; ; i++)
            {
                try
                {
                    return f();
                }
                catch (HttpRequestException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        static T OnUi<T>(Func<T> f)
        {
            var result = default(T);
            // Blocks the test thread until the UI thread has run f, and passes the value back
            // through the captured variable.
            Platform.Invoke(() => { result = f(); return Task.CompletedTask; }).GetAwaiter().GetResult();
            return result;
        }

        internal static T Find<T>(Element e) where T : Element
        {
            // Depth-first search that returns the element itself if it is a T, otherwise the first
            // match among its children, or null.
            if (e is T found)
                return found;
            // A navigation page is searched only through its current page, and the main page with
            // modals only through its top modal, so hidden pages are never matched.
            IEnumerable<Element> children = e is NavigationPage nav ? new Element[] { nav.CurrentPage }
                : e is Page p && p.Navigation.ModalStack.Count > 0 && e == Application.Current.MainPage ? new Element[] { p.Navigation.ModalStack.Last() }
                : ((IElementController)e).LogicalChildren;
            return children.Select(Find<T>).FirstOrDefault(c => c != null);
        }

        [Fact]
        public void TheOfflineToastShowsWhileTheNetworkIsGone()
        {
            app.Home();
            // The variable makes the app see no network until it is cleared again in the finally
            // block.
            Environment.SetEnvironmentVariable("EVENTSAPP_OFFLINE", "1");
            try
            {
                app.WaitFor("You are offline");
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVENTSAPP_OFFLINE", null);
            }
            var until = DateTime.UtcNow.AddSeconds(10);
            // After the network returns, the toast must disappear within 10 seconds.
            while (Screen.Render().Contains("You are offline") && DateTime.UtcNow < until)
                Thread.Sleep(100);
            Assert.DoesNotContain("You are offline", Screen.Render());
        }
    }
}

namespace EventsApp.Tests
{
    using AppCore;
    using AppCore.AppContentModule;
    using AppCore.Interfaces;
    using Caching;

    /// <summary>
    /// Uses only the server fixture, so these tests build their own app contexts instead of driving
    /// the shared app.
    /// </summary>
    [Collection("server")]
    public class PageCacheAndLanguageTests
    {
        readonly ServerFixture server;

        public PageCacheAndLanguageTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Bootstraps a context against `url`, with `storage` naming its local storage, sets the
        /// English channel and logs in as Anna before returning it.
        /// </summary>
        static async Task<IAppCoreContext> Phone(string url, string storage = null)
        {
            var context = TestApp.Bootstrap(url, storage).EnableDeferredAppContentModule("contents").MainContext;
            context.SetItem(AppPagesModule.AppPagesModule.ChannelItem, "en");
            await context.ResolveModule<IAppAuthModule>().Login("anna", "anna123");
            return context;
        }

        /// <summary>
        /// Builds a fresh pages module whose cache sits on the context's local storage. A context
        /// bootstrapped with the same storage name sees the same cached pages.
        /// </summary>
        static AppPagesModule.AppPagesModule Pages(IAppCoreContext context) =>
            new AppPagesModule.AppPagesModule(context, context.ResolveModule<IRestAppModule>(), new CacheModule(context.ResolveModule<ILocalStorageAppModule>()));

        [Fact]
        public async Task APageIsTakenFromTheCacheUntilARefreshAndOfflineWhileYoungerThanTheExpiration()
        {
            // A fresh storage name gives an empty cache here and lets the offline context below
            // reuse it.
            var storage = Guid.NewGuid().ToString("N");
            var pages = Pages(await Phone(server.Url, storage));
            var day = TimeSpan.FromDays(1);
            Assert.Equal("Feedback", (await pages.FetchAppPage("survey", cacheExpiration: day)).Title);

            var admin = new HttpClient();
            admin.DefaultRequestHeaders.Add("X-AUTH", "events-api-key");
            var original = await admin.GetStringAsync(server.Url + "/pages/survey?channel=en");
            Task Post(string json) => admin.PostAsync(server.Url + "/admin/pages/survey?channel=en", new StringContent(json, Encoding.UTF8, "application/json"));
            // The server now serves the new title, while the app's cache still holds the old one.
            await Post(original.Replace("\"Feedback\"", "\"Feedback 2\""));

            // Within a one-day expiration the cached title is returned without asking the server.
            Assert.Equal("Feedback", (await pages.FetchAppPage("survey", cacheExpiration: day)).Title);
            // Bypassing the cache fetches the new title, and the cache is refreshed with it.
            Assert.Equal("Feedback 2", (await pages.FetchAppPage("survey", bypassCache: true)).Title);

            // The same phone with the server gone: the cached page, unless it is older than allowed.
            var offline = Pages(TestApp.Bootstrap("http://127.0.0.1:1/", storage).MainContext);
            offline.CurrentChannel = "en";
            Assert.Equal("Feedback 2", (await offline.FetchAppPage("survey")).Title);
            // With a one-tick limit, the cached page is too old to fall back to, and the
            // unreachable server makes the fetch throw.
            await Assert.ThrowsAnyAsync<Exception>(() => offline.FetchAppPage("survey", fallBackToCacheIfExpired: TimeSpan.FromTicks(1)));
            await Post(original);
        }

        [Fact]
        public async Task ALanguageFileChangedOnTheServerIsFetchedAgain()
        {
            var phone = await Phone(server.Url);
            DownloadLanguagesModule Languages() => new DownloadLanguagesModule(phone, phone.ResolveModule<IRestAppModule>(),
                phone.ResolveModule<IAppContentModule>(), phone.ResolveModule<IPersistenceAppModule>(), phone.ResolveModule<ILocalStorageAppModule>());
            var languages = Languages();
            // A fresh phone has no language file, so the first check downloads it and reports
            // true.
            Assert.True(await languages.DownloadLanguageIfNeeded());
            var english = await languages.ReadLanguage("en");
            Assert.Equal("You are offline", english["ToastOffline"]);

            var other = await Phone(server.Url);
            // A second phone's content module uploads a changed English file to the server.
            var upload = new AppContentModule(other, other.ResolveModule<ILocalStorageAppModule>(), other.ResolveModule<IJsonSerializer>(), other.ResolveModule<IRestAppModule>());
            var original = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data/contents/languages/en.json"));
            // Waits over a second so the upload gets a later whole-second time than the first
            // download.
            Thread.Sleep(1100);
            await upload.Store("/languages/en.json", new MemoryStream(Encoding.UTF8.GetBytes(original.Replace("\"You are offline\"", "\"No network\""))));
            try
            {
                // Checked again (the app checks at most every 180 s): the newer file is fetched.
                await Languages().DownloadLanguageIfNeeded();
                // The file fetched through the new module instance is what the first instance now
                // reads.
                Assert.Equal("No network", (await languages.ReadLanguage("en"))["ToastOffline"]);
            }
            finally
            {
                // The original file is uploaded again even on failure, so later runs see the usual
                // English text.
                await upload.Store("/languages/en.json", new MemoryStream(Encoding.UTF8.GetBytes(original)));
            }
        }
    }
}
