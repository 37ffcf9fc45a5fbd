using System;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Text;

namespace EventsApp.Host
{
    /// <summary>
    /// Starts the program: settings given as arguments (EVENTSAPP_NAME=value) join the
    /// environment the app reads them from, MainActivity builds and starts the App, and the text
    /// screen shows it and takes commands until `quit`, the input's end or the app quitting.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            foreach (var arg in args)
            {
                var eq = arg.IndexOf('=');
                if (eq <= 0)
                {
                    Console.Error.WriteLine($"usage: EventsApp.Host [EVENTSAPP_NAME=value ...] (not understood: {arg})");
                    Environment.Exit(2);
                }
                Environment.SetEnvironmentVariable(arg.Substring(0, eq), arg.Substring(eq + 1));
            }

            var app = await MainActivity.OnCreate();

            var screen = Task.Run(() => Screen.Run(app));
            if (await Task.WhenAny(screen, Platform.Quit) != screen)
            {
                Screen.Stop();
            }
        }
    }
}
