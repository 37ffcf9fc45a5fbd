using System.Windows.Input;
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Zoomable image of the gallery: pinch zooms (1x to 4x), a drag moves the zoomed image, a tap
    /// runs TapCommand. Panning is true while the image is zoomed; setting it to false restores the
    /// plain image.
    /// </summary>
    public class ImageViewer : Image
    {
        public static readonly BindableProperty PanningProperty = BindableProperty.Create(nameof(Panning), typeof(bool), typeof(ImageViewer), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => { if (!(bool)n) ((ImageViewer)b).ResetZoom(); });
        public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(ImageViewer), null);

        public bool Panning { get => (bool)GetValue(PanningProperty); set => SetValue(PanningProperty, value); }
        public ICommand TapCommand { get => (ICommand)GetValue(TapCommandProperty); set => SetValue(TapCommandProperty, value); }
        public bool EnableZoom { get; set; } = true;
        public bool EnablePan { get; set; } = true;
        public bool DoubleTapEnabled { get; set; } = true;

        double startX, startY;

        public ImageViewer()
        {
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += (s, e) =>
            {
                // Each update carries the change since the previous one.
                if (!EnableZoom)
                    return;
                if (e.Status == GestureStatus.Running)
                    Scale = Clamp(Scale * e.Scale, 1, 4);
                else if (e.Status == GestureStatus.Completed)
                    Panning = Scale > 1;
            };
            var pan = new PanGestureRecognizer();
            pan.PanUpdated += (s, e) =>
            {
                if (!Panning || !EnablePan)
                    return;
                if (e.StatusType == GestureStatus.Started)
                {
                    startX = TranslationX;
                    startY = TranslationY;
                }
                else if (e.StatusType == GestureStatus.Running)
                {
                    // The image may move by at most the part that the zoom pushes out of view.
                    var maxX = Width * (Scale - 1) / 2;
                    var maxY = Height * (Scale - 1) / 2;
                    TranslationX = Clamp(startX + e.TotalX, -maxX, maxX);
                    TranslationY = Clamp(startY + e.TotalY, -maxY, maxY);
                }
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => TapCommand?.Execute(null);
            // A double tap zooms to 2x, or back to the plain image.
            var doubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            doubleTap.Tapped += (s, e) =>
            {
                if (!DoubleTapEnabled)
                    return;
                Scale = Scale > 1 ? 1 : 2;
                Panning = Scale > 1;
            };
            GestureRecognizers.Add(doubleTap);
            GestureRecognizers.Add(pinch);
            GestureRecognizers.Add(pan);
            GestureRecognizers.Add(tap);
        }

        void ResetZoom()
        {
            Scale = 1;
            TranslationX = TranslationY = 0;
        }

        static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }
}
