/*
 * Adjusts a Material BottomNavigationView by working on its first child menu view directly. It
 * sets the label visibility mode and rebuilds the menu. It then gives every item the same top
 * padding, applies item shifting and re-syncs each item's checked state from its menu data before
 * refreshing. Any exception is written to debug output and swallowed, so a failure can leave the
 * view partly changed.
 */
using System;
using Android.Views;
using Google.Android.Material.BottomNavigation;
using static Android.Views.View;

namespace EventsApp.Droid.Utils
{
    public static class BottomNavigationViewExtended
    {
        public static void SetShiftMode(this BottomNavigationView bottomNavigationView, bool enableShiftMode, bool enableItemShiftMode, float density)
        {
            try
            {
                var menuView = bottomNavigationView.GetChildAt(0) as BottomNavigationMenuView;
                // Returns quietly if the first child is not a menu view.
                if (menuView == null) return;
                menuView.LabelVisibilityMode = 1;
                menuView.BuildMenuView();


                var notAwesomePaddingTop = 9;

                // Converts dp to pixels, rounded to the nearest pixel: 9 at density 2.0 gives
                // 18.5, which truncates to 18, and at density 1.5 gives 14.
                int padding = (int)(notAwesomePaddingTop * density + 0.5f);

                for (int index = 0; index < menuView.ChildCount; index++)
                {
                    var item = menuView.GetChildAt(index) as BottomNavigationItemView;
                    if (item != null)
                    {
                        item.SetPadding(item.PaddingLeft, padding, item.PaddingRight, item.PaddingBottom);
                        item.SetShifting(enableItemShiftMode);
                        item.SetChecked(item.ItemData.IsChecked);
                    }
                }
                menuView.UpdateMenuView();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }
    }
}
