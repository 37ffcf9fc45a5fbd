/*
 * Renders CustomMap controls with pins tinted from their bound MapPin color, and fits the camera
 * around all items once. OnElementChanged requests the GoogleMap, and OnMapReady keeps it on first
 * delivery. The next layout pass frames every item and then drops the reference.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Text;
using Android.Util;
using Android.Widget;
using EventsApp.Core;
using EventsApp.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using Context = Android.Content.Context;
using Point = System.Drawing.Point;

[assembly: ExportRenderer(typeof(CustomMap), typeof(MyMapRenderer))]
namespace EventsApp.Droid
{
    public class MyMapRenderer : MapRenderer
    {
        private Android.Gms.Maps.GoogleMap map;
        /// <summary>
        /// Only the first map delivered is stored; after OnLayout clears map it is not filled
        /// again, so the camera is not refit.
        /// </summary>
        private bool ready = false;

        public MyMapRenderer(Context ctx) : base(ctx)
        { }

        protected override Android.Gms.Maps.Model.MarkerOptions CreateMarker(Pin pin)
        {
            Android.Gms.Maps.Model.MarkerOptions marker = base.CreateMarker(pin);
            string color = ((pin.BindingContext as MapPin).Color);
            // The hex color is reduced to its hue for the default marker, so saturation and
            // brightness are lost; "#FF0000" gives hue 0, a red marker.
            float hue = Xamarin.Forms.Color.FromHex(color).ToAndroid().GetHue();
            marker.SetIcon(Android.Gms.Maps.Model.BitmapDescriptorFactory.DefaultMarker(hue));
            return marker;
        }

        protected override void OnMapReady(Android.Gms.Maps.GoogleMap map)
        {
            if (!this.ready)
            {
                this.ready = true;
                this.map = map;
            }
            base.OnMapReady(map);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);
            var formsMap = (CustomMap)Element;
            if (Control != null)
            {
                Control.GetMapAsync(this);
            }
        }

        public void ViewAllPins(IEnumerable<MapPin> points)
        {
            if (points != null && points.Any())
            {
                var builder = new Android.Gms.Maps.Model.LatLngBounds.Builder();
                foreach (MapPin loc in points)
                {
                    builder.Include(new Android.Gms.Maps.Model.LatLng(loc.Lat, loc.Lon));
                }
                Android.Gms.Maps.Model.LatLngBounds bounds = builder.Build();
                // Bounds are padded by 150 pixels so pins at the edges stay inside the view.
                var trackPadding = 150;
                var update = Android.Gms.Maps.CameraUpdateFactory.NewLatLngBounds(bounds, trackPadding);
                map.MoveCamera(update);
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (map != null)
            {
                ViewAllPins((Element as CustomMap).Items);
                // Clearing map after fitting limits the fit to the first layout after the map is
                // ready; later layouts leave the camera as it is.
                map = null;
            }
        }
    }
}
