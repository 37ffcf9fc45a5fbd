// Stand-in for the phone's screen: the text screen on which a person uses the program here
// (README, "Stand-ins").
using System;
using System.Collections.Generic;

namespace Xamarin.Forms.Platform.Text
{
    public static partial class Screen
    {
        /// <summary>
        /// What a person does on the phone outside the app's pages, by command (leave the app, come
        /// back, tap the notification shown last): the host fills it.
        /// </summary>
        public static readonly Dictionary<string, Action> Phone = new Dictionary<string, Action>();

        /// <summary>Each notice as it is shown (what a test reads of what the person was told).</summary>
        public static event Action<string> Noticed;

        /// <summary>Shows a line of what a device service did (a map opened, a file shared …).</summary>
        public static void Notice(string text)
        {
            Write($"* {text}");
            Noticed?.Invoke(text);
        }
    }
}
