/*
 * Android renderer for MainTabbedPage that calls SetShiftMode(false, false, density) on the bottom
 * navigation view each time the page raises OnChildrenAdded. The handler is attached in
 * OnElementChanged and detached when the element changes or the renderer is disposed. isDisposed
 * stops events that arrive after disposal from touching the views. The BottomNavigationView is
 * located by a depth-first walk over the renderer's view tree.
 */
using Android.Content;
using EventsApp.Core;
using Google.Android.Material.BottomNavigation;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using EventsApp.Droid.Utils;

[assembly: ExportRenderer(typeof(MainTabbedPage), typeof(EventsApp.Renderers.MainTabbedPageRendererDroid))]
namespace EventsApp.Renderers
{
    public class MainTabbedPageRendererDroid : TabbedPageRenderer
    {
        /// <summary>
        /// Set at the start of Dispose, before the disposing check, so a late OnChildrenAdded is
        /// ignored on either dispose path.
        /// </summary>
        bool isDisposed;
        public MainTabbedPageRendererDroid(Context context) : base(context)
        {

        }

        void OnChildrenAddedHandler(object sender, EventArgs e)
        {
            if (isDisposed)
            {
                return;
            }
            this.UpdateBottomNavigation();
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);
            // Unsubscribing from the old page stops a replaced page from driving this renderer.
            if (e.OldElement is MainTabbedPage oldPage)
            {
                oldPage.OnChildrenAdded -= OnChildrenAddedHandler;
            }
            if (e.NewElement is MainTabbedPage newPage)
            {
                newPage.OnChildrenAdded += OnChildrenAddedHandler;
            }
        }

        protected override void Dispose(bool disposing)
        {
            this.isDisposed = true;
            if (disposing)
            {

                // Element is still available here because base.Dispose runs only after this block.
                if (Element is MainTabbedPage page)
                {
                    page.OnChildrenAdded -= OnChildrenAddedHandler;
                }
            }
            base.Dispose(disposing);
        }

        void UpdateBottomNavigation()
        {
            // The first BottomNavigationView found in depth-first order is used; with none present
            // the method returns without change.
            var bottomNavigationView = 
                GetAllChildViews(this.ViewGroup)
                    .FirstOrDefault(c => c is BottomNavigationView) as BottomNavigationView;
            if (bottomNavigationView == null)
            {
                return;
            }
            bottomNavigationView.SetShiftMode(false, false, this.Resources.DisplayMetrics.Density);
        }

        /// <summary>
        /// Pre-order walk that does not yield a ViewGroup root itself. A leaf child appears twice,
        /// once directly and once from the recursive call, which does not affect the FirstOrDefault
        /// search.
        /// </summary>
        IEnumerable<Android.Views.View> GetAllChildViews(Android.Views.View view)
        {
            Android.Views.ViewGroup vg = view as Android.Views.ViewGroup;
            if (vg == null)
            {
                yield return view;
            }
            else
            {
                for (var i = 0; i < vg.ChildCount; i++)
                {
                    var child = vg.GetChildAt(i);

                    yield return child;

                    foreach (var grandChild in GetAllChildViews(child))
                    {
                        yield return grandChild;
                    }
                }
            }
        }
    }
}
