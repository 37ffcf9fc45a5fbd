/*
 * Chat list view with two public delegate fields, one for sending a message and one for image
 * selection, plus their argument types.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;

namespace EventsApp
{
    public class NativeChatListView : ListView
    {
        public EventHandler<SendMessageEventArgs> SendMessage;
        public EventHandler<ImageSelectedEventArgs> ImageSelected;

        public NativeChatListView()
        {
        }
    }

    public class SendMessageEventArgs : EventArgs
    {
        /// <summary>
        /// The message text, set by the constructor and writable later through Message.
        /// </summary>
        private string _message;

        public SendMessageEventArgs(string s)
        {
            _message = s;
        }

        public string Message {
            get { return _message; }
            set { _message = value; }
        }

    }

    /// <summary>
    /// Carries no data; it only signals that an image was selected.
    /// </summary>
    public class ImageSelectedEventArgs : EventArgs
    {
    }
}
