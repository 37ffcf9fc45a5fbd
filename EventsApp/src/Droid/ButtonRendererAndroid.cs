/*
 * Lets the default Android button renderer build the native button, then cuts its inner padding to
 * one pixel on each side. Any exception from that step is written to the console, not thrown.
 */
using System;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Button = Xamarin.Forms.Button;
using AButton = Android.Widget.Button;

namespace EventsApp.Droid
{
    public class ButtonRendererAndroid : ButtonRenderer
    {
        public ButtonRendererAndroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            try
            {
                if (Control != null && Element != null)
                {
                    Button fb = Element;
                    AButton ab = Control;
                    // SetPadding takes pixels, so the text sits one pixel from each edge instead
                    // of using the theme's default padding.
                    ab.SetPadding(1, 1, 1, 1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
