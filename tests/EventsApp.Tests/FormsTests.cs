/*
 * Drives the events app through its text-rendered screen to test surveys, the work log and QR
 * scanning end to end. All tests share one app fixture. NumberAfter finds the numbered element
 * that follows a heading line, and TapAfter and TypeAfter send "tap N" or "type N value" commands
 * for that number. Go and Press repeat or poll their taps until the next page or the dialog button
 * can take them. ShowCamera writes a QR code PNG to a temp file and sets an environment variable
 * to its path before a scan is started.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EventsApp.Core;
using Nostromo.Interfaces;
using SkiaSharp;
using Xamarin.Forms.Platform.Text;
using Xunit;
using ZXing;
using ZXing.Common;

namespace EventsApp.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share its fixture and never run in parallel with each other,
    /// so each test starts from whatever app state the previous one left.
    /// </summary>
    [Collection("app")]
    public class FormsTests
    {
        readonly AppFixture app;

        public FormsTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Taps the first element after the line showing `after` whose text holds `text`.</summary>
        static void TapAfter(string after, string text) => Screen.Execute($"tap {NumberAfter(after, text)}");

        static void TypeAfter(string after, string text, string value) => Screen.Execute($"type {NumberAfter(after, text)} {value}");

        /// <summary>
        /// Splits the rendered screen into lines and skips up to and including the first line
        /// holding `after`. It then takes the first later line that starts with "N." and holds
        /// `text` once that prefix is removed, and returns N. For example, after "Rate the event"
        /// with text "4", the line " 9. ○ 4" gives 9, and a line such as " 4. ○ 1" is not matched
        /// by its own number. If no line matches, First throws.
        /// </summary>
        static int NumberAfter(string after, string text)
        {
            var lines = Screen.WaitFor(after).Split('\n');
            var line = lines.SkipWhile(l => !l.Contains(after)).Skip(1)
                .First(l => Regex.IsMatch(l, @"^\s*\d+\.") && Regex.Replace(l, @"^\s*\d+\.", "").Contains(text));
            // The regex group holds only the digits before the dot, so int.Parse receives a plain
            // number.
            return int.Parse(Regex.Match(line, @"^\s*(\d+)\.").Groups[1].Value);
        }

        /// <summary>Taps a dialog's button once it is numbered (under a loading dialog it is not).</summary>
        static void Press(string button)
        {
            // Polls every 100 ms, with the sleep in the loop's iterator, for up to 10 seconds.
            for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
            {
                // The screen is rendered anew on each pass. A line counts only once it carries a
                // number, because a button without one cannot be tapped yet.
                var line = Screen.Render().Split('\n').FirstOrDefault(l => l.Contains(button) && Regex.IsMatch(l, @"^\s*\d+\."));
                if (line != null)
                {
                    Screen.Execute($"tap {Regex.Match(line, @"^\s*(\d+)\.").Groups[1].Value}");
                    return;
                }
                // The timeout message includes the current screen so a failure shows what was
                // there instead.
                if (DateTime.UtcNow > until)
                    throw new TimeoutException($"no {button} to tap on:\n{Screen.Render()}");
            }
        }

        /// <summary>Taps until the next page shows: a list takes no tap while it is still busy loading its page.</summary>
        void Go(string tap, string shown)
        {
            // Each pass taps and then waits up to 5000 for the page. The `i < 3` filter swallows
            // only the first three timeouts, so there are at most four taps, and the fourth
            // timeout reaches the test.
            for (var i = 0; ; i++)
            {
                app.Tap(tap);
                try
                {
                    app.WaitFor(shown, 5000);
                    return;
                }
                catch (TimeoutException) when (i < 3)
                {
                }
            }
        }

        /// <summary>Opens a route as the app's links do.</summary>
        void Open(string route) => _ = Platform.Invoke(() => App.MainContext.ResolveModule<NavigationPages>().NavigatePage(route, (IPageNavigator)app.App));

        /// <summary>Puts a QR code of the text before the camera (the scanner stand-in reads EVENTSAPP_SCAN_FILE, the photo one EVENTSAPP_PHOTO_FILE).</summary>
        internal static void ShowCamera(string text, string setting = "EVENTSAPP_SCAN_FILE")
        {
            // The QR code is 600×600 with a 2-module margin. The writer returns raw pixel bytes
            // rather than an image file.
            var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 600, Height = 600, Margin = 2 } }.Write(text);
            using var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            // Copies the writer's bytes straight into the bitmap's pixel memory, which is why the
            // bitmap is created with the same width and height and a 4-byte-per-pixel format.
            Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            // The process id and a new GUID make every call write a fresh file, so repeated scans
            // and parallel test processes never reuse a path.
            var file = Path.Combine(Path.GetTempPath(), $"eventsapp-scan-{Environment.ProcessId}-{Guid.NewGuid():N}.png");
            using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(file, data.ToArray());
            // The variable is set for the whole process. The next scan or photo opened by the app
            // reads the file it names.
            Environment.SetEnvironmentVariable(setting, file);
        }

        [Fact]
        public void FillInASurveySaveItCloseItAndShareItsPdf()
        {
            app.Home("mario", "mario123");
            // The survey list may still be loading, so Go retries the tap until the add button is
            // shown.
            Go("[row] Survey", "[[fa-plus]]");
            app.Tap("[[fa-plus]]");
            // The "1/2" page indicator shows the survey form is open on its first of two pages.
            app.WaitFor("1/2");
            app.Type("What did you like most?", "The keynote");
            TapAfter("Would you come back?", "Yes");
            // The editor searched for is the first one after the question, so it belongs to that
            // question's answer.
            TypeAfter("Would you come back?", "[editor]", "Well organised");
            TapAfter("Rate the event", "4");
            TapAfter("Did you attend a workshop?", "Yes");
            app.Tap("[button] Next");
            TapAfter("Which topics", "Robotics");
            TypeAfter("Which topics", "[editor]", "More demos");
            app.Tap("Save and exit");

            // The head list reloads; the saved head opens with the answers the server kept.
            app.Tap("[row] [[fas-circle]]");
            var screen = app.WaitFor("The keynote");
            // The rendered row shows Yes checked and No unchecked next to the typed comment. This
            // proves the server returned both the choice and its text.
            Assert.Contains("☑ | Yes | ☐ | No | Well organised", screen);
            app.Tap("Close survey");
            app.WaitFor("Survey saved");
            // The OK button of the confirmation dialog is numbered only after any loading dialog
            // closes, hence Press.
            Press("[OK]");

            // A closed head opens read-only, with its PDF from the server.
            Screen.Execute("back");
            Go("[row] Survey", "[[fa-plus]]");
            // Taken before the PDF is requested, so only a file written from now on, with one
            // second of slack for coarse file times, counts as this test's PDF.
            var since = DateTime.UtcNow;
            app.Tap("[row] [[fas-circle]]");
            app.Tap("[toolbar] PDF");
            var dir = Environment.GetEnvironmentVariable("EVENTSAPP_DATA_DIR");
            string pdf = null;
            // Polls the data directory, including subfolders, for up to 10 seconds until a recent
            // survey PDF appears.
            for (var until = DateTime.UtcNow.AddSeconds(10); pdf == null && DateTime.UtcNow < until; Thread.Sleep(100))
                pdf = Directory.GetFiles(dir, "survey_*.pdf", SearchOption.AllDirectories).FirstOrDefault(f => File.GetLastWriteTimeUtc(f) >= since.AddSeconds(-1));
            Assert.NotNull(pdf);
            // Latin1 maps every byte to one character, so any PDF bytes decode without error and
            // plain text stored in them can be searched.
            Assert.Contains("Rate the event: 4", Encoding.Latin1.GetString(File.ReadAllBytes(pdf)));
            app.Tap("[toolbar] Cancel");
        }

        [Fact]
        public void ASurveyPageOpensByItsWindowOpennessAndLimit()
        {
            app.Home("mario", "mario123");
            // The "oldsurvey" route is expected to be outside its open window, so the app shows a
            // notice instead of the form.
            Open("oldsurvey");
            app.WaitFor("This survey is not open now");
            Press("[OK]");

            // An open survey starts at once, without a head.
            Open("presence");
            app.WaitFor("Interests");
            app.Tap("[toolbar] Cancel");
            Press("[OK]");

            // Limit 1: the single head opens directly; closing needs the mandatory answers.
            Go("[row] Quick survey", "One answer per person.");
            app.Tap("Close survey");
            // Closing before the mandatory questions are answered is refused with this message.
            app.WaitFor("Answer the required questions");
            Press("[OK]");
            TapAfter("Would you come back?", "No");
            TapAfter("Rate the event", "2");
            TapAfter("Did you attend a workshop?", "No");
            app.Tap("Close survey");
            app.WaitFor("Survey saved");
            Press("[OK]");
            // Once the single allowed head is closed, opening the survey again only shows this
            // notice.
            Go("[row] Quick survey", "You have already completed this survey");
            Press("[OK]");
        }

        [Fact]
        public void KeepAWorkLogNewItemThenViewAndEditIt()
        {
            app.Home("mario", "mario123");
            // Waits for an existing log entry so the list has loaded before the add button is
            // tapped.
            Go("[row] Work log", "Stand 12 checked");
            app.Tap("[[fa-plus]]");
            app.Tap("[row] Martin Pierre");
            // The visitor picked as "Martin Pierre" in the list is shown as "Pierre Martin" in the
            // form.
            app.WaitFor("Pierre Martin");
            app.Type("Subject (*)", "Stand 40 power fault");
            // The bare "[toolbar]" entry saves the item, and the list is then shown again.
            app.Tap("[toolbar]");

            // The list reloads from the server; the item opens and is edited in place.
            app.WaitFor("Pierre Martin | Stand 40 power fault");
            app.Tap("Pierre Martin | Stand 40 power fault");
            app.WaitFor("[row] Visitor | Pierre Martin");
            // The pencil switches the item's detail view to its edit form.
            app.Tap("[[fal-pencil]]");
            app.WaitFor("Subject (*)");
            app.Type("Notes", "Fixed by the electrician.");
            app.Tap("[toolbar]");
            app.WaitFor("[row] Notes | Fixed by the electrician.");
        }

        [Fact]
        public void TheNewWorkLogItemsCrossLeavesAfterTheAccept()
        {
            app.Home("mario", "mario123");
            Go("[row] Work log", "Badge printer");
            app.Tap("[[fa-plus]]");
            app.Tap("[row] Martin Pierre");
            app.WaitFor("Subject (*)");
            // The cross on a new, unsaved item asks for confirmation before leaving. Accept
            // returns to the list with its add button.
            app.Tap("{{fal-times}}");
            Press("[Accept]");
            app.WaitFor("[[fa-plus]]");
        }

        [Fact]
        public void ScanAVisitorBadgeIntoAWorkLogField()
        {
            app.Home("mario", "mario123");
            Go("[row] Work log", "Badge printer");
            app.Tap("[[fa-plus]]");
            // An unknown badge is scanned first, so the error path runs before the successful one.
            ShowCamera("BADGE-9999");
            Press("[toolbar] Scan");
            app.WaitFor("No person found for this badge");
            Press("[OK]");
            ShowCamera("BADGE-0101");
            Press("[toolbar] Scan");
            // A known badge fills the mandatory visitor field with the person found.
            app.WaitFor("Visitor (*) | Julia Keller");
            app.Type("Subject (*)", "Badge desk visit");
            app.Tap("[toolbar]");
            app.WaitFor("Julia Keller | Badge desk visit");
        }

        [Fact]
        public void ScanAQrCodeToCheckInOrToOpenAPage()
        {
            // Anna's account is used for the check-in, so its state is kept apart from the other
            // tests that log in as mario.
            app.Home("anna", "anna123");
            ShowCamera("sa:callback/entrance");
            Open("//qrcode");
            app.WaitFor("Check-in done");
            // Scanning the same entrance code again in one session reports the earlier check-in
            // instead of a new one.
            ShowCamera("sa:callback/entrance");
            Open("//qrcode");
            app.WaitFor("Already checked in today at Main entrance");
            Press("[OK]");

            // A server URL under /sa/qrcode opens the matching app page rather than a check-in.
            ShowCamera(app.Server.Url + "/sa/qrcode/announcements");
            Open("//qrcode");
            app.WaitFor("== NEWS ==");
        }
    }
}
