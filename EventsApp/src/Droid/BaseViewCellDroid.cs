/*
 * Renders Xamarin.Forms cells on Android with the stock cell view, then clears that view's
 * background so whatever sits behind the list shows through.
 */
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Views;
using Android.Graphics;
using Android.Content.Res;
using Android.OS;
using Android.Media;
using Android.Widget;

namespace EventsApp.Droid
{
    public class BaseViewCellDroid : ViewCellRenderer
    {
        protected override View GetCellCore(Xamarin.Forms.Cell item, View convertView, ViewGroup parent, Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);
            // With a transparent background, the row's content and any list background stay
            // visible.
            cell.SetBackgroundColor(Android.Graphics.Color.Transparent);
            return cell;
        }
    }
}
