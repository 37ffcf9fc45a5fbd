/*
 * Tests the directory, profile, check-in, chat and venue screens by driving the app through the
 * shared fixture, and checks the server side with a separate HTTP client logged in as a seeded
 * user. client logs in by posting the lowercase hex MD5 of the password and keeps the returned
 * UserToken as its bearer header. told subscribes to Screen.Noticed around an action to catch what
 * device services report, gone waits for text to leave the screen, and open taps a row again until
 * its page shows. Tests that change server data restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>
    /// Runs one after another with the other "app" collection classes on the same AppFixture.
    /// </summary>
    [Collection("app")]
    public class PeopleTests
    {
        readonly AppFixture app;

        public PeopleTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>A client of the server logged in as another seeded user (the other phone).</summary>
        async Task<HttpClient> client(string user, string password)
        {
            // The trailing slash makes relative paths such as "auth/" append to the server URL
            // instead of replacing its last segment.
            var http = new HttpClient { BaseAddress = new Uri(app.Server.Url + "/") };
            var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.MD5);
            hash.AppendData(Encoding.UTF8.GetBytes(password));
            // Convert.ToHexString gives upper case, so the hash is lowered; for example, "abc"
            // gives 900150983cd24fb0d6963f7d28e17f72.
            var md5 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            var auth = await http.PostAsync("auth/", new StringContent(new JObject { ["username"] = user, ["password"] = md5 }.ToString(), Encoding.UTF8, "application/json"));
            // A reply without UserToken throws here, before any header is set.
            var token = JObject.Parse(await auth.Content.ReadAsStringAsync())["UserToken"].ToString();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return http;
        }

        /// <summary>Runs the act and returns the notice a device service shows for it.</summary>
        static string told(Action act, string text)
        {
            // The list is locked because notices may arrive on another thread while this loop
            // reads it.
            var notices = new List<string>();
            Action<string> noticed = n => { lock (notices) notices.Add(n); };
            Screen.Noticed += noticed;
            try
            {
                act();
                var until = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < until)
                {
                    lock (notices)
                        if (notices.FirstOrDefault(n => n.Contains(text)) is string line)
                            return line;
                    Thread.Sleep(50);
                }
                throw new TimeoutException($"not told \"{text}\": {string.Join(" / ", notices)}");
            }
            finally
            {
                // Unsubscribing in finally keeps later tests' notices out of this list.
                Screen.Noticed -= noticed;
            }
        }

        /// <summary>Waits until the screen no longer shows the text; returns the screen.</summary>
        static string gone(string text)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            string screen;
            while ((screen = Screen.Render()).Contains(text))
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException($"\"{text}\" still shown on:\n{screen}");
                Thread.Sleep(50);
            }
            return screen;
        }

        void tapLast(string text)
        {
            // Unlike Tap in LeadTests there is no retry here: Last throws if no numbered line
            // matches.
            var lines = app.WaitFor(text).Split('\n').Where(l => l.Contains(text) && System.Text.RegularExpressions.Regex.IsMatch(l, @"^\s*\d+\.")).ToList();
            Screen.Execute("tap " + lines.Last().Trim().Split('.')[0]);
        }

        /// <summary>
        /// Taps the row until the page it opens shows the text: a page still loading ignores taps
        /// (a person taps again).
        /// </summary>
        string open(string row, string shown)
        {
            // The same five-tap limit as Go: the fifth timeout fails the test.
            for (var i = 0; ; i++)
            {
                app.Tap(row);
                try
                {
                    return app.WaitFor(shown, 3000);
                }
                catch (TimeoutException) when (i < 4)
                {
                }
            }
        }

        [Fact]
        public void TheDirectoryListsTheGroupsPeopleOnceAndFiltersThemBySearchAndSurveyAnswer()
        {
            app.Home("mario", "mario123");
            // The full row text only renders once the list has loaded.
            var all = open("[row] People", "[row] Martin Pierre | Martin SA | Buyer");
            // Julia is in two of the page's groups and is listed once.
            Assert.Single(all.Split('\n'), l => l.Contains("Keller Julia"));

            // app.Number gives the element number of the search entry.
            Screen.Execute($"type {app.Number("[entry]")} keller");
            var found = gone("Martin Pierre");
            Assert.Contains("Keller Julia | Keller GmbH | CEO", found);

            // An empty value clears the search, and the reappearing Martin Pierre shows the full
            // list.
            Screen.Execute($"type {app.Number("[entry]")} ");
            app.WaitFor("Martin Pierre");
            // Opens the survey filter and picks Automation under Interests.
            app.Tap("[canvas] [[fal-search-plus]]");
            app.Tap("[picker]");
            app.Tap("[Interests]");
            app.Tap("(CornerRadiusContainer)");
            app.Tap("[row] Automation");
            var filtered = gone("Keller Julia");
            Assert.Contains("Bianchi Anna | Bianchi Trading", filtered);
            Assert.DoesNotContain("Verdi Luca", filtered);
        }

        [Fact]
        public void APersonsProfileShowsTheirDataAndPresenceAnswersAndOpensTheirContacts()
        {
            app.Home("mario", "mario123");
            open("[row] People", "[row] Bianchi Anna");
            app.Tap("[row] Bianchi Anna");
            // Waits for the survey answers row, which renders with the profile.
            var profile = app.WaitFor("Interests | Automation; Mobility");
            Assert.Contains("COMPANY | Bianchi Trading", profile);
            Assert.Contains("Role at the event | Exhibitor", profile);

            // Each tap is expected to make a device service report the link it opens.
            told(() => app.Tap("[row] PHONE"), "tel:+39067654321");
            told(() => app.Tap("[row] [[fab-twitter"), "www.twitter.com/annabianchi");
        }

        [Fact]
        public async Task MyProfileEditsAndAvatarAreSavedOnTheServer()
        {
            var mario = await client("mario", "mario123");
            // The current avatar bytes are kept so finally can put them back.
            var avatar = await mario.GetByteArrayAsync("contents/images/avatar/u1.png");
            app.Home("mario", "mario123");
            app.WaitFor("[row] People");
            // The last toolbar item opens the menu that holds My profile.
            tapLast("[toolbar]");
            open("[row] My profile", "[entry] Italy");
            Screen.Execute($"type {app.Number("[entry] Italy")} Spain");
            app.Tap("[toolbar] Save");
            app.Tap("[OK]");
            // The tab marker shows the home page again after the save.
            app.WaitFor("[tab*]");
            try
            {
                Assert.Equal("Spain", JObject.Parse(await mario.GetStringAsync("person/u1"))["Country"].ToString());

                tapLast("[toolbar]");
                open("[row] My profile", "[entry] Spain");
                open("[canvas] [[fal-camera]]", "[Gallery]");
                told(() => app.Tap("[Gallery]"), "Photo from the gallery");
                var until = DateTime.UtcNow.AddSeconds(10);
                // Polls the server up to 10 s until the avatar bytes differ from the saved ones.
                while ((await mario.GetByteArrayAsync("contents/images/avatar/u1.png")).SequenceEqual(avatar) && DateTime.UtcNow < until)
                    await Task.Delay(100);
                Assert.NotEqual(avatar, await mario.GetByteArrayAsync("contents/images/avatar/u1.png"));
            }
            finally
            {
                // Restores the country and avatar even when an assertion fails, and leaves the
                // page.
                await mario.PutAsync("person/save/u1", new StringContent("{\"Country\":\"Italy\"}", Encoding.UTF8, "application/json"));
                var form = new MultipartFormDataContent { { new ByteArrayContent(avatar), "file", "u1.png" } };
                await mario.PostAsync("contents/images/avatar/u1.png", form);
                Screen.Execute("back");
            }
        }

        [Fact]
        public async Task CheckingInTakesConsentThenTheSurveyThenShowsThePeople()
        {
            app.Home("mario", "mario123");
            open("[row] Check in", "Your answers are shown to the other attendees");
            app.Tap("[canvas] [[fal-circle]]");
            app.Tap("[button] Next");
            // open taps each option again until it renders ticked.
            open("[tap] ☐ | Energy", "☑ | Energy");
            open("[tap] ☐ | Visitor", "☑ | Visitor");
            app.Tap("[button] Save and exit");
            app.WaitFor("[row] Verdi Luca");

            var anna = await client("anna", "anna123");
            // anna reads mario's (u1) presence answers from the server.
            var answers = await anna.GetStringAsync("userpresence/survey/presence/answers/u1");
            Assert.Contains("\"Answer\":\"Energy\"", answers);
            Assert.Contains("\"Answer\":\"Visitor\"", answers);
        }

        [Fact]
        public async Task AChatMessageReachesTheStaffAndTheirAnswerAndFilesComeBack()
        {
            var staff = await client("staff", "staff123");
            // TrySetResult keeps only the first ChatMessage that arrives.
            var received = new TaskCompletionSource<System.Text.Json.JsonElement>();
            var hub = new HubConnectionBuilder()
                .WithUrl(app.Server.Url + "/signalr/realtime", o => o.AccessTokenProvider = () => Task.FromResult(staff.DefaultRequestHeaders.Authorization.Parameter))
                .Build();
            hub.On<System.Text.Json.JsonElement>("ChatMessage", m => received.TrySetResult(m));
            await hub.StartAsync();
            // Joins the room the app is expected to use for mario's chat with staff.
            await hub.InvokeAsync("JoinRoom", "u1_staff");
            try
            {
                app.Home("mario", "mario123");
                open("[row] Chat", "<Write a message>");
                Screen.Execute($"type {app.Number("<Write a message>")} Where is hall B?");
                // The last image tap is the send button.
                tapLast("[tap] (Image)");
                var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("Where is hall B?", message.GetProperty("Text").GetString());
                Assert.Equal("u1", message.GetProperty("SenderId").GetString());

                // staff's reply goes through REST, and the app is expected to show it with the
                // sender's name.
                await staff.PostAsync("chat/chat/u1_staff/messages", new StringContent("{\"RoomId\":\"u1_staff\",\"Text\":\"Upstairs, on the left\"}", Encoding.UTF8, "application/json"));
                app.WaitFor("Luca Verdi | Upstairs, on the left");

                // This image tap is expected to send a file, which renders as a ChatFile cell.
                app.Tap("[tap] (Image)");
                app.WaitFor("[tap] (ChatFile)");
                var files = JArray.Parse(await staff.GetStringAsync("chat/chat/u1_staff/messages"));
                // The newest message carries the uploaded file's key.
                var key = files.Last["FileKey"].ToString();
                Assert.StartsWith("/chat/u1_staff/", key);
                // The key is appended to "contents" to download the stored file.
                Assert.NotEmpty(await staff.GetByteArrayAsync("contents" + key));
                Assert.Contains("Opens in a viewer", told(() => app.Tap("[tap] (ChatFile)"), "Opens in a viewer"));
            }
            finally
            {
                // The hub is disposed even when an assertion fails.
                await hub.DisposeAsync();
            }
        }

        [Fact]
        public async Task AMessageIsSentInARoomOfTheUserAndFailsInAnotherUsersRoom_ItsCellShowsWhich()
        {
            app.Home("mario", "mario123");
            async Task<string> send(string room)
            {
                // Builds the chat view model for the room directly on the UI thread, without
                // opening the page.
                var chat = await Platform.Invoke(() => Nostromo.Build.ViewModel(() => new EventsApp.Core.ChatMessagesPageViewModel(App.MainContext, "", "chat", room)));
                await Platform.Invoke(() => { chat.MessageText = "hello"; chat.SendMessageCommand.Execute(null); return true; });
                var until = DateTime.UtcNow.AddSeconds(10);
                // Waits up to 10 s while the only message is still Sending; Single fails if the
                // list holds more than one.
                while (chat.Items.Single().State == EventsApp.Core.ChatState.Sending && DateTime.UtcNow < until)
                    await Task.Delay(50);
                // The status icon of the message's cell, as the chat list shows it.
                return await Platform.Invoke(() => (HomeTests.Find<Xamarin.Forms.Image>(new SenderChatCell { BindingContext = chat.Items.Single() }).Source as Xamarin.Forms.FileImageSource)?.File);
            }
            // u1 is mario's room, so sending succeeds, while in u2's room sending is expected to
            // fail, and the cell's icon shows which.
            Assert.Equal("chat_inviato", await send("u1_staff"));
            Assert.Equal("chat_errore", await send("u2_staff"));
        }

        [Fact]
        public void VenuesListTheirPlacesGiveDirectionsAndPinsOpenTheVenuePage()
        {
            app.Home("mario", "mario123");
            open("[row] Venues", "Railway station | Shuttle every 20 minutes");
            // The directions icon is expected to hand the venue's coordinates to the maps app.
            told(() => app.Tap("[canvas] [[fal-map-marked-alt]]"), "Maps app: 45.521, 9.092 (45.521, 9.092), driving directions");

            app.Tap("[toolbar] Map");
            app.Tap("Pin: Room A");
            app.Tap("[canvas] [[fas-info]]");
            // The Room A pin's info icon opens that venue's page.
            app.WaitFor("== ROOM A ==");
        }
    }
}
