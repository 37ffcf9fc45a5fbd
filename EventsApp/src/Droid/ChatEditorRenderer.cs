/*
 * An Android renderer for ChatEditor that removes the native field's default background and shows
 * the element's Placeholder as its hint.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;



namespace EventsApp.Droid
{
    public class ChatEditorRenderer : EditorRenderer
    {
        public ChatEditorRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                Control.Background = null;
                // The cast throws if the renderer is used for a plain Editor.
                var element = (ChatEditor)Element;
                Control.Hint = element.Placeholder;
            }
        }
    }
}
