/*
 * Clears the native image view's drawable and bitmap when its Java peer is finalized, then runs
 * the base finalization.
 */
using System;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace EventsApp.Droid
{
    public class MyImageRenderer : ImageRenderer
    {
        public MyImageRenderer()
        {
        }

        public MyImageRenderer(IntPtr ptr, JniHandleOwnership jni)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
        }

        protected override void JavaFinalize()
        {
            // Control can already be gone at finalization, hence the null check.
            if (Control != null)
            {
                Control.SetImageDrawable(null);
                Control.SetImageBitmap(null);
            }
            base.JavaFinalize();
        }
    }
}
