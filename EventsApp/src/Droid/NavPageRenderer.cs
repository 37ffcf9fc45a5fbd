/*
 * Styles the Forms navigation page on Android: a white background, a toolbar colored from
 * BarBackgroundColor, and title text in a bold asset font centered in the toolbar. While the
 * page's IsBusy is true, a thin indeterminate progress bar appears under the toolbar. It is a
 * Forms view rendered to a native view on first use and then added to or removed from this view
 * group. OnViewAdded and OnLayout keep it in front of the toolbar.
 */
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using EventsApp.Droid;
using PeldeTia;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Views.ViewGroup;
using Color = Android.Graphics.Color;
using ContextExtensions = Xamarin.Forms.Platform.Android.ContextExtensions;
using Frame = Android.Graphics.Rect;
using ORect = Android.Graphics.Rect;
using Rect = Xamarin.Forms.Rectangle;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(NavPageRenderer))]
namespace EventsApp.Droid
{
    public class NavPageRenderer : Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer
    {
        /// <summary>
        /// Loader thickness in pixels. When the loader is created it becomes the 5-unit height
        /// request times Measures.Density, for example 15 at density 3.
        /// </summary>
        private int loaderViewHeight = 10;
        private SAIndeterminateProgressBar xLoaderView;
        /// <summary>
        /// Native rendering of xLoaderView. setLoaderActive creates it lazily and reuses it, only
        /// detaching it from its parent while inactive.
        /// </summary>
        private View nativeLoaderView;
        private View loaderView;
        ORect windowsVisibleDisplayFrame = new ORect();
        int lastTitleMeasureWidth;
        int lastTitleMeasureHeight;

        bool somethingChanged;
        public NavPageRenderer(Context context) : base(context)
        {
            SetBackgroundColor(Color.White);
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            var window = (Context as Activity).Window;
            var decorView = window.DecorView;

            // Fills the shared rectangle with the visible window area; OnLayout refreshes it when
            // the window is translucent.
            decorView.GetWindowVisibleDisplayFrame(windowsVisibleDisplayFrame);
        }

        /// <summary>
        /// Creates a renderer for a Forms view, lays the Forms view out at the given rectangle, and
        /// lays the native view out at its requested size. The result is a native view ready to add
        /// to a view group.
        /// </summary>
        public static View ConvertFormsToNative(Xamarin.Forms.View view, Rect size, Context context)
        {
            var vRenderer = Platform.CreateRendererWithContext(view, context);
            var viewGroup = vRenderer.View;
            vRenderer.Tracker.UpdateLayout();

            var layoutParams = new ViewGroup.LayoutParams((int)size.Width, (int)size.Height);
            viewGroup.LayoutParameters = layoutParams;
            view.Layout(size);
            viewGroup.Layout(0, 0, (int)view.WidthRequest, (int)view.HeightRequest);
            return viewGroup;
        }
        Android.Graphics.Typeface tf;      
        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {            
            base.OnElementChanged(e);
           
            if (e.NewElement!=null)
            {
                // Context is cast to the hosting FormsAppCompatActivity; a null support action bar
                // just skips the up-button setup.
                var formsActivity = (FormsAppCompatActivity)Context;
                if (formsActivity != null && formsActivity.SupportActionBar != null)
                {
                    formsActivity.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                }

                e.NewElement.BackgroundColor = Xamarin.Forms.Color.White;
                var mytoolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                if (mytoolbar!=null)
                {
                    mytoolbar.SetBackgroundColor(e.NewElement.BarBackgroundColor.ToAndroid());
                }
                if (xLoaderView == null)
                {
                    // The loader is created once per renderer, and the application resources need
                    // a PrimaryColor entry for this cast to succeed.
                    xLoaderView = new SAIndeterminateProgressBar { Color = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["PrimaryColor"] };
                    xLoaderView.HeightRequest = 5;
                    xLoaderView.BackgroundColor = Xamarin.Forms.Color.Black;
                    xLoaderView.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                    loaderViewHeight = (int)(Measures.Density * xLoaderView.HeightRequest);
                }
                // Syncs the loader with the new page's current IsBusy, so a page that is already
                // busy shows it right away.
                setLoaderActive(e.NewElement.IsBusy);

            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == "IsBusy")
            {
                setLoaderActive(Element.IsBusy);
            }

        }
        public override void OnViewAdded(View child)
        {
            base.OnViewAdded(child);

            AndroidX.AppCompat.Widget.Toolbar toolBar = child as AndroidX.AppCompat.Widget.Toolbar;
            if (toolBar != null)
            {
                if (Element != null)
                {
                    toolBar.SetBackgroundColor(Element.BarBackgroundColor.ToAndroid());
                }
                // Sets 150-pixel start and end content insets on every toolbar added to this view.
                toolBar.SetContentInsetsRelative(150, 150);
            }
            // A newly added child would draw over the loader, so the loader is raised back to the
            // top.
            if (nativeLoaderView != null)
            {
                BringChildToFront(nativeLoaderView);
            }
        }
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            var insetY = 0;
            // insetY and insetHeight describe the band the title is centered in; by default this
            // is the toolbar's full height from the top.
            var insetHeight = toolbar.Bottom;
            if (Context.GetActivity().Window.Attributes.Flags.HasFlag(WindowManagerFlags.TranslucentStatus) ||
                Context.GetActivity().Window.Attributes.Flags.HasFlag(WindowManagerFlags.TranslucentNavigation))
            {
                var window = (Context as Activity).Window;
                var decorView = window.DecorView;

                decorView.GetWindowVisibleDisplayFrame(windowsVisibleDisplayFrame);
                // With translucent status or navigation flags, the band starts at the visible
                // frame's top and excludes the area above it.
                insetY = windowsVisibleDisplayFrame.Top;
                insetHeight = toolbar.Bottom - insetY;
            }

            // Top padding on the parent or the toolbar would shift the title band, so any positive
            // top padding is cleared.
            var parent = Parent as View;
            if (parent != null && parent.PaddingTop > 0)
            {
                parent.SetPadding(0, 0, 0, 0);
            }
            if (toolbar.PaddingTop > 0)
            {
                toolbar.SetPadding(0, 0, 0, 0);
            }

            // Set the fonts for the actual toolbar titles
            for (int i = 0; i < (toolbar?.ChildCount ?? 0); i++)
            {
                if (toolbar.GetChildAt(i) is TextView)
                {
                    var textView = toolbar.GetChildAt(i) as TextView;
                    // The bold typeface is loaded once and cached in tf. A title is restyled only
                    // when its typeface differs, so repeated layouts don't apply it again.
                    tf = tf ?? Typeface.CreateFromAsset(Context.Assets, "Primary-Bold.ttf");
                    if (textView.Typeface != tf)
                    {
                        textView.Typeface = tf;
                        textView.TextSize = 16;
                        textView.SetLineSpacing(0, 0);

                        if ((int)Android.OS.Build.VERSION.SdkInt >= 28)
                        {
                            textView.LineHeight = 16;
                        }
                        
                        textView.SetTextColor(Element.BarTextColor.ToAndroid());
                        // Measuring with unspecified specs gives the title's natural size, which
                        // is used for centering below.
                        textView.Measure(0, 0);
                    }

                    if (textView.MeasuredWidth != lastTitleMeasureWidth ||
                       textView.MeasuredHeight != lastTitleMeasureHeight)
                    {
                        lastTitleMeasureWidth = textView.MeasuredWidth;
                        lastTitleMeasureHeight = textView.MeasuredHeight;
                    }

                    // Centers the title in the band. For example, toolbar width 1080 and a 200x40
                    // title with insetY 72 and insetHeight 152 give X=540-100=440 and
                    // Y=72+76-20=128.
                    var toolbarW = toolbar.MeasuredWidth / 2;
                    var textW = lastTitleMeasureWidth / 2;
                    var insetYHalf = insetHeight / 2;
                    var textH = lastTitleMeasureHeight / 2;

                    textView.SetX(toolbarW - textW);
                    textView.SetY(insetY + insetYHalf - textH);
                }
            }

            // The loader is laid out only while attached here. It sits directly below the toolbar
            // and is loaderViewHeight tall when t is 0.
            if (nativeLoaderView?.Parent == this)
            {
                var toolbarHeight = toolbar?.MeasuredHeight ?? 0;
                BringChildToFront(nativeLoaderView);
                nativeLoaderView.Layout(l, t + toolbarHeight, r, toolbarHeight + loaderViewHeight);
            }

        }


        /// <summary>
        /// Toggles the loader's animation. On first activation it renders and adds the native view,
        /// re-adds it after a removal, and detaches it when inactive. Before OnElementChanged
        /// creates xLoaderView, it does nothing.
        /// </summary>
        public void setLoaderActive(bool active)
        {
            if (xLoaderView == null)
                return;
            xLoaderView.IsAnimating = active;
            if (active)
            {
                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                // A missing toolbar counts as height 0, which places the loader at the top.
                var toolbarHeight = toolbar?.MeasuredHeight ?? 0;
                
                if (nativeLoaderView == null)
                {                 
                    nativeLoaderView = ConvertFormsToNative(xLoaderView,
                    new Rect(0, toolbarHeight, MeasuredWidth, toolbarHeight + loaderViewHeight), Context);
                    AddView(nativeLoaderView);
                }
                else if (nativeLoaderView.Parent != this)
                {
                    AddView(nativeLoaderView);
                }
                
                nativeLoaderView.Visibility = ViewStates.Visible;
                BringChildToFront(nativeLoaderView);
            }
            else
            {
                if (nativeLoaderView != null)
                    nativeLoaderView.RemoveFromParent();
            }
        }
    }
}
