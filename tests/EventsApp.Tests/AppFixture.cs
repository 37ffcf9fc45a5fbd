using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using EventsApp.Core;
using EventsApp.Host;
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
            App = MainActivity.OnCreate().GetAwaiter().GetResult();
            Screen.Start(App);
        }

        public string WaitFor(string text, int timeoutMs = 15000) => Screen.WaitFor(text, timeoutMs);

        /// <summary>The number the screen gives the first element showing the text.</summary>
        public int Number(string text)
        {
            var line = WaitFor(text).Split('\n').First(l => l.Contains(text) && Regex.IsMatch(l, @"^\s*\d+\."));
            return int.Parse(Regex.Match(line, @"^\s*(\d+)\.").Groups[1].Value);
        }

        public void Tap(string text) => Screen.Execute($"tap {Number(text)}");

        /// <summary>Types into the entry that follows the label showing the text.</summary>
        public void Type(string label, string value) => Screen.Execute($"type {Number(label) + 1} {value}");

        public void Dispose()
        {
            Screen.Stop();
            Server.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
