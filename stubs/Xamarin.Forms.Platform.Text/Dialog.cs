// Stand-in for the phone's screen: a dialog shown over the page on the text screen (alerts,
// confirmations, action sheets, prompts, progress and toasts of the package stand-ins).
using System;
using System.Collections.Generic;

namespace Xamarin.Forms.Platform.Text
{
    public class Dialog
    {
        public string Title { get; set; }

        public string Message { get; set; }

        /// <summary>While shown, nothing under it takes a touch (false for a toast).</summary>
        public bool Blocking { get; set; } = true;

        /// <summary>The buttons in order: a tap closes the dialog and runs the action (may be null).</summary>
        public IList<KeyValuePair<string, Action>> Buttons { get; } = new List<KeyValuePair<string, Action>>();

        /// <summary>For prompts: takes what `type N TEXT` gives (throws on a bad value); null: no input line.</summary>
        public Action<string> Input { get; set; }

        /// <summary>The value shown on the input line.</summary>
        public string Value { get; set; }

        /// <summary>What the back key does (the dialog is closed first); null: back leaves it open.</summary>
        public Action Back { get; set; }

        public Dialog Button(string text, Action action)
        {
            Buttons.Add(new KeyValuePair<string, Action>(text, action));
            return this;
        }
    }
}
