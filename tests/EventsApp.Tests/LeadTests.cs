/*
 * Drives the lead-generation screens through a text rendering of the app's screen, with xUnit
 * tests that share the "app" collection fixture. Each test logs in through the fixture and reaches
 * the lead menu with Go. It then taps and types by element number: Numbered reads the number
 * printed at the start of a rendered line, and Tap, TypeInto, TypeAfter and Back send their
 * commands through Retry, which repeats them while a loading dialog makes them throw. After the UI
 * steps, the tests read back what the server holds through the lead module's async calls, blocking
 * on them with Run. Records that a test creates straight on the server are removed in finally
 * blocks, so later tests see the seeded data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.Core;
using Nostromo.Interfaces;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace EventsApp.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another and share one AppFixture, so each test's
    /// leftover server data is seen by the tests that run after it.
    /// </summary>
    [Collection("app")]
    public class LeadTests
    {
        /// <summary>
        /// Correlation ids of seeded records. Giulia and Paolo are used as business card ids
        /// (BusinessCardId and Businesscard), and StandB12 is the id whose media gallery and file
        /// keys the gallery test checks.
        /// </summary>
        const string Giulia = "c0a1b2c3d4e5f60718293a4b5c6d7e01", Paolo = "c0a1b2c3d4e5f60718293a4b5c6d7e02", StandB12 = "e0a1b2c3d4e5f60718293a4b5c6d7e01";
        readonly AppFixture app;

        public LeadTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Resolved from App.MainContext on each access; the tests use it to read and write server
        /// data without going through the UI.
        /// </summary>
        LeadGenerationModule Lead => App.MainContext.ResolveModule<LeadGenerationModule>();

        /// <summary>
        /// Blocks on the task so that the synchronous [Fact] methods can use the module's async
        /// calls; GetResult rethrows the task's own exception rather than an AggregateException.
        /// </summary>
        T Run<T>(System.Threading.Tasks.Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>The lead menu as the sales user anna, from the home tabs.</summary>
        void OpenLead(string user = "anna", string password = "anna123")
        {
            app.Home(user, password);
            // The lead menu counts as open once its "Meetings and visits" row renders.
            Go("Lead generation", "Meetings and visits");
        }

        /// <summary>Taps until the screen shows what the tap leads to (a menu's rows do nothing while its page is busy).</summary>
        string Go(string tap, string expect)
        {
            // There are at most five taps: the filter swallows a timeout only while i is 0 to 3,
            // so the fifth timeout (i = 4) propagates and fails the test after about 15 s of
            // waiting.
            for (var i = 0; ; i++)
            {
                Tap(tap);
                try
                {
                    // Returns the rendered screen once it contains expect, so callers can assert
                    // on the text.
                    return app.WaitFor(expect, 3000);
                }
                catch (TimeoutException) when (i < 4)
                {
                }
            }
        }

        void OpenCard(string row)
        {
            OpenLead();
            Go("[row] Contacts", "[search]");
            Tap(row);
            // The plus icon only appears once the card page has loaded.
            app.WaitFor("[[fa-plus]]");
        }

        /// <summary>Taps the first numbered element showing the text, once it is numbered (not under a loading dialog).</summary>
        void Tap(string text) => Retry(() => "tap " + Numbered(text, l => l.First()));

        /// <summary>
        /// Goes through Retry so that a back pressed under a loading dialog is sent again rather
        /// than lost.
        /// </summary>
        void Back() => Retry(() => "back");

        /// <summary>Runs the command again while a loading dialog comes or goes under it.</summary>
        void Retry(Func<string> command)
        {
            // Sleeps 200 ms after each failed try and retries only ArgumentException and
            // InvalidOperationException, and only while i < 50. That gives 51 tries over about 10
            // s; any other exception, and the last failure, propagate.
            for (var i = 0; ; i++, Thread.Sleep(200))
            {
                try
                {
                    // command() is rebuilt inside the try, so each retry reads element numbers
                    // from the current screen; a TimeoutException from Numbered is outside the
                    // filter and fails the test at once.
                    Screen.Execute(command());
                    return;
                }
                catch (Exception e) when (i < 50 && (e is ArgumentException || e is InvalidOperationException))
                {
                }
            }
        }

        /// <summary>
        /// Finds the number of a line that contains text and starts with digits and a dot; for
        /// example, "  12. [button] Next" gives "12". WaitFor first waits until the text is on
        /// screen at all, and lines without a number are then skipped. Polling every 50 ms goes on
        /// for 15 s before a TimeoutException that carries the screen; pick chooses among the
        /// matching lines.
        /// </summary>
        string Numbered(string text, Func<string[], string> pick)
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                var lines = app.WaitFor(text).Split('\n').Where(l => l.Contains(text) && Regex.IsMatch(l, @"^\s*\d+\.")).ToArray();
                // After Trim, Split('.')[0] keeps only the digits before the first dot.
                if (lines.Length > 0) return pick(lines).Trim().Split('.')[0];
                if (DateTime.UtcNow > until) throw new TimeoutException($"\"{text}\" not numbered on:\n{Screen.Render()}");
                Thread.Sleep(50);
            }
        }

        /// <summary>Types into the first element of that kind (e.g. "[editor]").</summary>
        void TypeInto(string kind, string text) => Retry(() => $"type {Numbered(kind, l => l.First())} {text}");

        /// <summary>Types into the entry after the label.</summary>
        void TypeAfter(string label, string value) => Retry(() =>
            $"type {app.WaitFor(label).Split('\n').SkipWhile(l => !l.Contains(label)).First(l => l.Contains("[entry]")).Trim().Split('.')[0]} {value}");

        /// <summary>Taps the last numbered element showing the text (the radial menus' items come last).</summary>
        void TapLast(string text) => Retry(() => "tap " + Numbered(text, l => l.Last()));

        [Fact]
        public void TheLeadPageOpensForItsGroupOrABusinessUnitElseTheAlert_WithNavToBusinessCardsTheContactList()
        {
            // mario has no access, so the tap yields the alert instead of the menu.
            app.Home("mario", "mario123");
            Go("Lead generation", "You have no access to lead generation");
            Tap("[OK]");

            // staff is not in the page's groups but in its business unit (SALES, named "sales").
            OpenLead("staff", "staff123");
            var pages = App.MainContext.ResolveModule<NavigationPages>();
            // Navigates by page key on the UI thread through Platform.Invoke, with the fixture's
            // app cast to IPageNavigator.
            Platform.Invoke(() => pages.NavigatePage("leadcards", (IPageNavigator)app.App)).GetAwaiter().GetResult();
            Assert.Contains("== BUSINESS CARDS ==", app.WaitFor("Neri Giulia | Neri Costruzioni"));
        }

        [Fact]
        public void TheContactListShowsTheServersCardsAndSearchesThem()
        {
            OpenLead();
            Assert.Contains("Gallo Paolo | Gallo Energia", Go("[row] Contacts", "Neri Giulia"));
            // The lowercase query is expected to match the company "Neri Costruzioni".
            TypeInto("[search]", "costruzioni");
            // Waits up to 5 s for the filter to drop the other card before checking the final
            // screen.
            Assert.True(SpinWait.SpinUntil(() => !Screen.Render().Contains("Gallo Paolo"), 5000));
            var screen = Screen.Render();
            Assert.Contains("Neri Giulia", screen);
            Assert.DoesNotContain("Gallo Paolo", screen);
        }

        [Fact]
        public void ANewBusinessCardIsRecognizedFromItsCodeSavedAndSavedToThePhonesContacts()
        {
            OpenLead();
            Go("[row] Contacts", "[search]");
            Tap("[toolbar] Business card");
            app.WaitFor("SEND PHOTO");
            // The camera is set to yield a photo that carries this vCard text; the environment
            // variable named here is cleared once both photos are taken.
            FormsTests.ShowCamera("BEGIN:VCARD\nVERSION:3.0\nN:Viola;Marta\nORG:Viola Arredi\nTEL;TYPE=CELL:+39 340 1234567\nEMAIL:marta.viola@example.com\nEND:VCARD", "EVENTSAPP_PHOTO_FILE");
            Tap("[canvas] [[fal-camera]]");
            app.WaitFor("(CachedImage)");
            // TapLast picks the last camera icon once the first image shows, and that icon takes
            // the second photo.
            TapLast("[canvas] [[fal-camera]]");
            // Two images mean that both photos are in; they become ImageFront and ImageBack below.
            Assert.True(SpinWait.SpinUntil(() => Regex.Matches(Screen.Render(), @"\(CachedImage\)").Count == 2, 10000));
            Environment.SetEnvironmentVariable("EVENTSAPP_PHOTO_FILE", null);
            Tap("[button] SEND PHOTO");
            app.WaitFor("[entry] Viola Arredi");
            // Element 1 is tapped by number, and on this form the tap saves, as the "Business card
            // saved" alert shows.
            Retry(() => "tap 1");
            app.WaitFor("Business card saved");
            Tap("[OK]");

            // Single fails if no stored card, or more than one, has this email.
            var card = Run(Lead.GetAllBusinessCard("lead")).Single(c => c.Email == "marta.viola@example.com");
            Assert.Equal(("Marta", "Viola", "+39 340 1234567"), (card.Name, card.Surname, card.Mobile));
            // The card is expected to record anna's user id, u2, as its creator.
            Assert.Equal("u2", card.CreatedBy);
            Assert.Equal($"temp/cards/{card.CorrelationId}_front.jpg", card.ImageFront);
            Assert.Equal($"temp/cards/{card.CorrelationId}_back.jpg", card.ImageBack);

            // The icon text is left open so that it matches the ellipsis icon whatever follows its
            // name.
            Tap("[[fa-ellipsis-h");
            Tap("[[fal-arrow-to-bottom]]");
            Tap("[OK]");
            // The exported file is expected to be named "Name Surname" under contacts in the app
            // data directory.
            var vcf = Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "contacts", "Marta Viola.vcf");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(vcf), 5000));
            Assert.Contains("EMAIL:marta.viola@example.com", File.ReadAllText(vcf));
        }

        [Fact]
        public void ACardSavedWithAnAddressIsPinnedThereOnTheLeadMap_AndMovesWithANewAddress()
        {
            OpenLead();
            Go("[row] Contacts", "[search]");
            Tap("[toolbar] Business card");
            TypeAfter("NAME *", "Carla");
            TypeAfter("SURNAME *", "Verdi");
            TypeAfter("ADDRESS", "Via Madonna 5, Rho");
            Retry(() => "tap 1");
            app.WaitFor("Business card saved");
            Tap("[OK]");
            OpenLead();
            // The map row is reached only when the pin with the coordinates for the typed address
            // renders.
            Go("[row] Map", "Pin: Carla Verdi (45.5313, 9.0402)");

            // Edited to another city, the card moves there.
            OpenCard("Verdi Carla");
            TypeAfter("ADDRESS", "Via Dante 1, Milano");
            Retry(() => "tap 1");
            app.WaitFor("Business card saved");
            Tap("[OK]");
            OpenLead();
            Go("[row] Map", "Pin: Carla Verdi (45.4642, 9.19)");
        }

        [Fact]
        public void ACardNeedsItsRequiredFields_AndASamePersonOffersTheStoredCard()
        {
            OpenLead();
            Go("[row] Contacts", "[search]");
            Tap("[toolbar] Business card");
            app.WaitFor("SEND PHOTO");
            // Saving the empty form yields the alert that names both required fields.
            Retry(() => "tap 1");
            app.WaitFor("Fill in the required fields: Name,Surname");
            Tap("[OK]");

            TypeAfter("NAME *", "G.");
            TypeAfter("SURNAME *", "Neri");
            // The email in upper case is expected to match Giulia's stored card, so the duplicate
            // check is expected to ignore case.
            TypeAfter("EMAIL", "GIULIA.NERI@example.com");
            Retry(() => "tap 1");
            app.WaitFor("A business card of this person is stored already");
            Tap("[Show business card]");
            Assert.Contains("Neri Costruzioni", app.WaitFor("[row] COMPANY | Neri Costruzioni"));
        }

        [Fact]
        public void AMeetingIsSavedToTheServerAndCalendar_ItsSurveyOpens_AndItIsDeleted()
        {
            OpenCard("Gallo Paolo");
            Tap("[[fa-plus]]");
            Tap("[button] E");
            app.WaitFor("== New meeting ==");
            TypeInto("[editor]", "Demo of the heat pumps");
            Retry(() => "tap 1");
            app.WaitFor("Saved");
            Tap("[OK]");
            // Paolo's events are read from the server; the one with the typed report must be of
            // type Event.
            var saved = Run(Lead.GetLeadEvents("lead", Paolo)).Single(e => e.Reporting == "Demo of the heat pumps");
            Assert.Equal(LeadContactEventType.Event, saved.EventType);

            Tap("[[fa-ellipsis-h");
            // Opens the meeting's survey page, then backs out to the meeting and then to the card.
            Tap("[[fal-clipboard-list]]");
            app.WaitFor("== Your day ==");
            Back();
            app.WaitFor("== Meeting ==");
            Back();

            Tap("[[fa-ellipsis-h");
            Tap("[button] E/V");
            // Reopens the saved meeting from the card's events list by its company name.
            Tap("Gallo Energia");
            app.WaitFor("== Meeting ==");
            // Element 2 is the delete item here, and OK confirms it.
            Retry(() => "tap 2");
            Tap("[OK]");
            app.WaitFor("Meeting deleted");
            Tap("[OK]");
            app.WaitFor("Contact's meetings and visits");
            Assert.Empty(Run(Lead.GetLeadEvents("lead", Paolo)));
        }

        [Fact]
        public void AMeetingOverlappingAnotherAsksBeforeSaving()
        {
            OpenCard("Gallo Paolo");
            // Subtracts only the minutes, so the seconds stay: 14:37:20 gives 14:00:20.
            var start = DateTime.Now.AddMinutes(-DateTime.Now.Minute);
            // Seeds an event on Giulia's card from 30 to 90 minutes after that hour, straight
            // through the module, so that the new visit saved next is expected to overlap it.
            var other = Run(Lead.SaveLeadContactEvent("lead", new LeadContactEvent { BusinessCardId = Giulia, PlaceName = "Bar", Address = "Milano",
                StartDate = TimeToString.FromDateTime(start.AddMinutes(30)), EndDate = TimeToString.FromDateTime(start.AddMinutes(90)) }, false));
            // finally removes the seeded event even if an assertion fails, so later tests don't
            // meet the overlap.
            try
            {
                Tap("[[fa-plus]]");
                Tap("[button] V");
                app.WaitFor("== New visit ==");
                Retry(() => "tap 1");
                app.WaitFor("It overlaps another meeting or visit");
                Tap("[Cancel]");
                // Cancel stored nothing on Paolo's card.
                Assert.Empty(Run(Lead.GetLeadEvents("lead", Paolo)));
                // Nothing was typed into the new visit, so back leaves it without asking.
                Back();
                app.WaitFor("[[fa-plus]]");
                Assert.DoesNotContain("== New visit ==", Screen.Render());
            }
            finally
            {
                Run(Lead.DeleteEventContact(other));
            }
        }

        [Fact]
        public void TheEventGalleryShowsTheGridAndDetail_AndAPhotoIsAdded()
        {
            OpenCard("Neri Giulia");
            Tap("[[fa-ellipsis-h");
            Tap("[button] E/V");
            // Opens the seeded event of that name from the card's events list.
            Tap("Stand B12");
            Tap("[[fa-ellipsis-h");
            Tap("[[fal-images]]");
            app.WaitFor("(MediaItemTwoThumbView)");
            Tap("[tap] [[fal-camera]]");
            // The last camera icon comes from the menu that the first tap opened.
            TapLast("[[fal-camera]]");
            app.WaitFor("<Tags..>");
            TypeInto("[entry]", "#booth");
            Retry(() => "tap 1");
            app.WaitFor("Photo saved");
            Tap("[OK]");
            app.WaitFor("(MediaItemOneThumbView)");
            Tap("(CachedImage)");
            // The first image is the seeded photo, whose tags the viewer shows.
            Assert.Contains("#stand #fair", app.WaitFor("(ImageViewer)"));
            // The added item is found by its tag; Tags?.Contains skips items that have no tags.
            var added = Run(Lead.GetLeadMediaGallery(StandB12)).Single(g => g.Tags?.Contains("#booth") == true);
            Assert.Contains("gallery/" + StandB12 + "/", added.FileKey);
            // Fetches the file at "/contents" plus its key, with a client that sends no
            // authorization header; a success status shows the upload reached the server.
            var stored = Run(new System.Net.Http.HttpClient().GetAsync(app.Server.Url + "/contents" + added.FileKey));
            Assert.True(stored.IsSuccessStatusCode);
        }

        [Fact]
        public void TheGalleryFiltersSearchTheContactsMediaByTag()
        {
            OpenCard("Neri Giulia");
            Tap("[[fa-ellipsis-h");
            Tap("[[fal-images]]");
            TypeInto("[editor]", "site");
            Tap("[button] Search");
            // A search for "site" is expected to leave only one-thumb items.
            var screen = app.WaitFor("(MediaItemOneThumbView)");
            Assert.DoesNotContain("(MediaItemTwoThumbView)", screen);
        }

        [Fact]
        public void AnOpportunityIsEditedOnItsProjectSheetAndSaved()
        {
            OpenLead();
            Go("[row] Opportunities", "[search]");
            Tap("Anna Bianchi | Neri Costruzioni");
            Tap("[Edit opportunity]");
            // The seeded project's answers show as ticked boxes on each page.
            Assert.Contains("☑ | Heating", app.WaitFor("What is of interest?"));
            Tap("[button] Next");
            Assert.Contains("☑ | Heat pump", app.WaitFor("Which heating?"));
            Tap("[button] Next");
            app.WaitFor("About 50k, spring");
            TypeInto("[editor]", "About 70k, summer");
            Tap("[button] Next");
            Tap("[button] Save and exit");
            app.WaitFor("Data saved. Open the PDF to send it?");
            Tap("[OK]");

            var project = Run(Lead.GetLeadProjects("lead")).Single(p => p.CorrelationId == "p0a1b2c3d4e5f60718293a4b5c6d7e01");
            // The edited text is expected under answer key "3_a".
            Assert.Equal("About 70k, summer", project.Answers["3_a"]);
        }

        [Fact]
        public void AnOpportunitysPdfIsDrawnFromTheServersProjectAndOpened()
        {
            OpenLead();
            Go("[row] Opportunities", "[search]");
            // Files written before this moment, minus one second, are ignored, so PDFs from
            // earlier runs don't count.
            var before = DateTime.UtcNow.AddSeconds(-1);
            Tap("Anna Bianchi | Neri Costruzioni");
            Tap("[Share opportunity pdf]");
            // The lambda assigns pdf, so after SpinUntil it holds the file that was found.
            FileInfo pdf = null;
            Assert.True(SpinWait.SpinUntil(() => (pdf = new DirectoryInfo(Xamarin.Essentials.FileSystem.AppDataDirectory).GetFiles("*_Neri Costruzioni_Giulia Neri_*.pdf")
                .FirstOrDefault(f => f.LastWriteTimeUtc >= before)) != null, 10000));
            // The seed's answer "About 50k, spring", or the one the edit test saved.
            using (var document = UglyToad.PdfPig.PdfDocument.Open(pdf.FullName))
                Assert.Matches("About \\d+k", string.Concat(document.GetPages().Select(p => p.Text)));
        }

        [Fact]
        public void ANewOpportunityOfACardIsPostedAndThenDeleted()
        {
            var project = SaveNewOpportunity("☐ | Cooling", "[button] Next", "[button] Next", "[button] Next");
            // Ticking Cooling is expected to store true under "1_b", and the company chosen is
            // expected to be stored as "BT".
            Assert.Equal(true, project.Answers["1_b"]);
            Assert.Equal("BT", project.Company);

            // Backs out at most five times, 500 ms apart, until the lead menu shows again.
            for (var i = 0; i < 5 && !Screen.Render().Contains("Meetings and visits"); i++, Thread.Sleep(500))
                Back();
            Go("[row] Opportunities", "[search]");
            Tap("Gallo Energia | Paolo Gallo");
            Tap("[Edit opportunity]");
            app.WaitFor("What is of interest?");
            // On the edit page, element 2 deletes the opportunity once OK confirms it.
            Retry(() => "tap 2");
            Tap("[OK]");
            app.WaitFor("Opportunity deleted");
            Tap("[OK]");
            Assert.DoesNotContain(Run(Lead.GetLeadProjects("lead")), p => p.Businesscard == Paolo);
        }

        /// <summary>A new opportunity of Paolo's card, answered with the taps and saved; as the server keeps it.</summary>
        ProjectModel SaveNewOpportunity(params string[] taps)
        {
            OpenCard("Gallo Paolo");
            Tap("[[fa-plus]]");
            Tap("[button] O");
            Tap("BIANCHI TRADING");
            foreach (var tap in taps)
                Tap(tap);
            Tap("[button] Save and exit");
            app.WaitFor("Data saved. Open the PDF to send it?");
            // Cancel skips opening the PDF.
            Tap("[Cancel]");
            // Single fails unless Paolo's card has exactly one project, so each test that makes
            // one must delete it, by UI or by REST.
            return Run(Lead.GetLeadProjects("lead")).Single(p => p.Businesscard == Paolo);
        }

        [Fact]
        public void AnOpportunityAnsweredAfterPrevIsSavedAndItsPdfMadeAgain()
        {
            // Next then Previous returns to the first page before Cooling is ticked; "2_a" is
            // expected to stay unanswered.
            var project = SaveNewOpportunity("[button] Next", "[button] Previous",
                "☐ | Cooling", "[button] Next", "[button] Next", "[button] Next");
            try
            {
                Assert.Null(project.Answers["2_a"]);
                for (var i = 0; i < 5 && !Screen.Render().Contains("Meetings and visits"); i++, Thread.Sleep(500))
                    Back();
                Go("[row] Opportunities", "[search]");
                // Counts the matching PDFs, so a new file shows as a rise in the count.
                Func<int> pdfs = () => Directory.GetFiles(Xamarin.Essentials.FileSystem.AppDataDirectory, "*_Gallo Energia_Paolo Gallo_*.pdf").Length;
                var saved = pdfs();
                Tap("Gallo Energia | Paolo Gallo");
                Tap("[Share opportunity pdf]");
                Assert.True(SpinWait.SpinUntil(() => pdfs() > saved, 10000));
            }
            finally
            {
                // Deleting through the REST module leaves Paolo's card without a project even when
                // the steps above fail.
                Run(App.MainContext.ResolveModule<IRestAppModule>().Delete("/project/" + project.CorrelationId));
            }
        }

        [Fact]
        public void TheMapPinsTheServersCardsAndAPinOpensItsCard()
        {
            OpenLead();
            Go("[row] Map", "Pin:");
            Tap("Pin: Giulia Neri");
            // The pin's card icon opens Giulia's card.
            Tap("[[fas-id-card]]");
            app.WaitFor("[row] COMPANY | Neri Costruzioni");
        }
    }
}
