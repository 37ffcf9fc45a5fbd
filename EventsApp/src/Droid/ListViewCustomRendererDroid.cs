/*
 * Customises Android list views for the Forms ListViewCustomRenderer control. It hides the
 * vertical scrollbar, dismisses the soft keyboard whenever the user starts scrolling, and replaces
 * the Forms separator with a native inset divider. Setup errors, including an element of another
 * type, are caught and written to the console.
 */
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using System;
using Android.Views.InputMethods;
using System.Diagnostics;
namespace EventsApp.Droid
{
    public class ListViewCustomRendererDroid : ListViewRenderer
    {

        public ListViewCustomRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ListView> e)
        {
            base.OnElementChanged(e);
            try
            {
                if (Control != null && Element != null)
                {
                    // This is a hard cast: an element that is not a ListViewCustomRenderer throws
                    // here, and the rest of the setup is skipped.
                    ListViewCustomRenderer lv = (ListViewCustomRenderer)Element;
                    Android.Widget.ListView nlv = Control;
                    nlv.VerticalScrollBarEnabled = false;

                    nlv.ScrollStateChanged += (object sender, AbsListView.ScrollStateChangedEventArgs ev) => {
                        // Touch scrolling and flinging both clear focus and hide the keyboard.
                        // Idle does nothing, and any other state throws.
                        switch (ev.ScrollState)
                        {
                            case ScrollState.TouchScroll:
                                HideKeyboardAndFocus();
                                break;

                            case ScrollState.Fling:
                                HideKeyboardAndFocus();
                                break;

                            case ScrollState.Idle:

                                break;

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    };

                    // The Forms separator is switched off so it doesn't appear alongside the
                    // native divider set up below.
                    if (lv.SeparatorVisibility != Xamarin.Forms.SeparatorVisibility.None)
                    {
                        lv.SeparatorVisibility = Xamarin.Forms.SeparatorVisibility.None;
                        var paddingV = lv.SeparatorPaddingV;
                        // The horizontal inset is doubled and applied to both sides: a
                        // SeparatorPaddingH of 8 gives 16 on the left and 16 on the right, with
                        // SeparatorPaddingV above and below.
                        var paddingH = lv.SeparatorPaddingH * 2;
                        nlv.Divider = new InsetDrawable(new ColorDrawable(lv.SeparatorColor.ToAndroid()), paddingH, paddingV, paddingH, paddingV);
                        // The divider is one pixel tall.
                        nlv.DividerHeight = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }


        /// <summary>
        /// Acts only when the renderer's context is an Activity with a focused view. It clears that
        /// focus, then hides the keyboard using the decor view's window token.
        /// </summary>
        private void HideKeyboardAndFocus()
        {
            var activity = this.Context as Android.App.Activity;
            if (activity != null)
            {
                var currentView = (this.Context as Android.App.Activity)?.CurrentFocus;
                if (currentView != null)
                {
                    currentView.ClearFocus();
                    if (activity.Window?.DecorView != null)
                    {
                        var souce = (InputMethodManager)this.Context.GetSystemService(Context.InputMethodService);
                        souce.HideSoftInputFromWindow(activity.Window.DecorView.WindowToken, HideSoftInputFlags.None);
                    }
                }
            }
        }
    }
}
