using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using EventsApp.Core;
using EventsApp.Host;
using Nostromo;
using Nostromo.Interfaces;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace EventsApp.Tests
{
    static class TestData
    {
        /// <summary>Every test run keeps the app's files in a folder of its own.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("EVENTSAPP_DATA_DIR", Path.Combine(Path.GetTempPath(), $"eventsapp-tests-{Environment.ProcessId}"));
        }
    }

    /// <summary>
    /// The program started as the host starts it (one App a process, as on a phone), against the
    /// stand-in server, on the text screen.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public ServerFixture Server { get; } = new ServerFixture();
        public App App { get; }

        public AppFixture()
        {
            Globals.AppServerUrl = Server.Url + "/";
            Environment.SetEnvironmentVariable("EVENTSAPP_SERVER_URL", Globals.AppServerUrl);
            Globals.InternalServerPort = ServerFixture.FreePort();
            App = MainActivity.OnCreate().GetAwaiter().GetResult();
            Screen.Start(App);
            WaitFor("[button] LOGIN");
        }

        public string WaitFor(string text, int timeoutMs = 15000) => Screen.WaitFor(text, timeoutMs);

        /// <summary>The number the screen gives the first element showing the text.</summary>
        public int Number(string text)
        {
            var line = WaitFor(text).Split('\n').First(l => l.Contains(text) && Regex.IsMatch(l, @"^\s*\d+\."));
            return int.Parse(Regex.Match(line, @"^\s*(\d+)\.").Groups[1].Value);
        }

        public void Tap(string text) => Retry(() => Screen.Execute($"tap {Number(text)}"));

        /// <summary>Types into the entry that follows the label showing the text.</summary>
        public void Type(string label, string value) => Retry(() => Screen.Execute($"type {Number(label) + 1} {value}"));

        /// <summary>An element shown but still covered (a dialog closing, a page loading) takes the command a moment later.</summary>
        static void Retry(Action command)
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                try
                {
                    command();
                    return;
                }
                catch (ArgumentException) when (DateTime.UtcNow < until)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Brings the app to its home tabs with the user logged in: another user is logged out
        /// first, as the burger menu's logout does; then the splash runs again and the login and
        /// privacy pages are answered on the screen as a person would.
        /// </summary>
        public void Home(string user = "mario", string password = "mario123")
        {
            var context = App.MainContext;
            Platform.Invoke(async () =>
            {
                if (context.UserIdentity?.UserName != user)
                {
                    context.ResolveModule<AppAuthModule>().Logout();
                }
                await ((IPageNavigator)App).SetNewRootAsync(Build.ViewModel(() => new SyncPageViewModel(context)));
            }).GetAwaiter().GetResult();
            var until = DateTime.UtcNow.AddSeconds(30);
            var last = "";
            while (DateTime.UtcNow < until)
            {
                var screen = Screen.Render();
                if (screen != last)
                {
                    last = screen;
                    if (screen.Contains("[tab*]"))
                    {
                        return;
                    }
                    if (screen.Contains("[button] LOGIN") && screen.Contains("[entry]  <>"))
                    {
                        Type("USERNAME", user);
                        Type("PASSWORD", password);
                        Tap("[button] LOGIN");
                    }
                    else if (screen.Contains("== PRIVACY POLICY ==") && screen.Contains("[button] Accept"))
                    {
                        Tap("[button] Accept");
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the home tabs were not reached:\n" + last);
        }

        public void Dispose()
        {
            Screen.Stop();
            Server.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
