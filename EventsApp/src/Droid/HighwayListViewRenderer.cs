/*
 * Pauses FFImageLoading work while the native list flings and resumes it once scrolling is idle.
 */
using Android.Content;
using Android.Widget;
using FFImageLoading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ListView = Xamarin.Forms.ListView;

namespace EventsApp.Droid
{
    public class HighwayListViewRenderer : ListViewRenderer
    {
        public HighwayListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);

            // Detaching the handler from the old element before attaching it for the new one keeps
            // a reused renderer from getting each scroll event twice.
            if (e.OldElement != null)
            {
                Control.ScrollStateChanged -= Control_ScrollStateChanged;
            }

            if (e.NewElement != null)
            {
                Control.ScrollStateChanged += Control_ScrollStateChanged;
            }
        }

        private void Control_ScrollStateChanged(object sender, AbsListView.ScrollStateChangedEventArgs scrollArgs)
        {
            // Touch scrolling matches neither case, so it keeps whatever pause state the last
            // fling or idle set.
            switch (scrollArgs.ScrollState)
            {
                case ScrollState.Fling:
                    ImageService.Instance.SetPauseWork(true, false);
                    break;
                case ScrollState.Idle:
                    ImageService.Instance.SetPauseWork(false, false);
                    break;
            }
        }
    }
}
