using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Message box of the chat: an editor without the platform underline that grows with its
    /// text and shows Placeholder while empty.
    /// </summary>
    public class ChatEditor : Editor
    {
        public ChatEditor()
        {
            AutoSize = EditorAutoSizeOption.TextChanges;
        }
    }
}
