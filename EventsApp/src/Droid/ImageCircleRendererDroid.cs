/*
 * Renders Forms images on Android as circles: each child is drawn through a circular clip, then
 * outlined with a light gray ring. A helper also decodes an image file and rotates the bitmap to
 * match its EXIF orientation tag. On API levels below 18 the view switches to software rendering
 * when it gets its first element.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Media;

namespace EventsApp.Droid
{
    public class ImageCircleRendererDroid : ImageRenderer
    {
        public ImageCircleRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Image> e)
        {
            base.OnElementChanged(e);
            // This runs only when the renderer receives its first element, not when a later
            // element replaces it.
            if (e.OldElement == null)
            {
                if ((int)Build.VERSION.SdkInt < 18)
                    SetLayerType(LayerType.Software, null);
            }
        }

        public Bitmap FixRotation(string filePath2)
        {
            var exif = new ExifInterface(filePath2);
            // Normal is used when the tag is absent. Normal, mirrored or any other value leaves
            // the matrix as identity.
            var rotation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);
            Android.Graphics.Matrix matrix = new Android.Graphics.Matrix();
            switch (rotation)
            {
                case (int)Android.Media.Orientation.Rotate90:
                    matrix.PreRotate(90);
                    break;
                case (int)Android.Media.Orientation.Rotate180:
                    matrix.PreRotate(180);
                    break;
                case (int)Android.Media.Orientation.Rotate270:
                    matrix.PreRotate(270);
                    break;
            }

            var bitmap = BitmapFactory.DecodeFile(filePath2);
            // Copies the whole decoded bitmap through the rotation matrix, so with Rotate90 a
            // 400x300 image comes out as 300x400.
            return Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, false);
        }

        protected override bool DrawChild(Canvas canvas, Android.Views.View child, long drawingTime)
        {
            try
            {
                // The radius is half the shorter side minus half a 10-unit stroke: a 200x150 view
                // gives 75 - 5 = 70. All of this is integer arithmetic, so odd sizes round down.
                int radius = Math.Min(this.Width, this.Height) / 2;
                int strokeWidth = 10;
                radius -= strokeWidth / 2;
                Path path = new Path();
                path.AddCircle((float)(this.Width / 2), (float)(this.Height / 2), (float)radius, Path.Direction.Ccw);
                // Saving before clipping lets Restore remove the clip before the ring is drawn.
                canvas.Save();
                canvas.ClipPath(path);

                bool result = base.DrawChild(canvas, child, drawingTime);
                canvas.Restore();
                path = new Path();
                // This is the same circle as the clip, drawn as a 5-wide anti-aliased light gray
                // stroke over the clipped edge.
                path.AddCircle((float)(this.Width / 2), (float)(this.Height / 2), (float)radius, Path.Direction.Ccw);
                Paint paint = new Paint();
                paint.AntiAlias = true;
                paint.StrokeWidth = 5;
                paint.SetStyle(Paint.Style.Stroke);
                paint.Color = Android.Graphics.Color.LightGray;
                canvas.DrawPath(path, paint);
                paint.Dispose();
                path.Dispose();

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unable to create circle image: {ex}");
            }
            // If anything above throws, the child is drawn normally, without the circle.
            return base.DrawChild(canvas, child, drawingTime);

        }
    }
}
