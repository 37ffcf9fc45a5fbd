// Stand-in for the phone's screen: the text screen on which a person uses the program here
// (README, "Stand-ins").
using System;

namespace Xamarin.Forms.Platform.Text
{
    public static partial class Screen
    {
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
