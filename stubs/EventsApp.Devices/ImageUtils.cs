// Stand-in for Droid/ImageUtilsDroid.cs (blur detection of a business-card photo): the photo is
// blurred when the variance of its grey-level Laplacian is below the threshold. With the callers'
// threshold (-10000000) no photo is blurred, as on Android; a photo that can't be read is not.
using EventsApp.Core;
using SkiaSharp;

[assembly: Xamarin.Forms.Dependency(typeof(EventsApp.Devices.ImageUtils))]
namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class ImageUtils : IImageUtils
    {
        public bool DetectBlur(string imagePath, int soglia = -10000000)
        {
            using (var bitmap = SKBitmap.Decode(imagePath))
            {
                if (bitmap == null || bitmap.Width < 3 || bitmap.Height < 3)
                    return false;

                double Grey(int x, int y)
                {
                    var c = bitmap.GetPixel(x, y);
                    return 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
                }

                double sum = 0, sumSquares = 0;
                var count = 0;
                for (var y = 1; y < bitmap.Height - 1; y++)
                {
                    for (var x = 1; x < bitmap.Width - 1; x++)
                    {
                        var laplacian = Grey(x - 1, y) + Grey(x + 1, y) + Grey(x, y - 1) + Grey(x, y + 1) - 4 * Grey(x, y);
                        sum += laplacian;
                        sumSquares += laplacian * laplacian;
                        count++;
                    }
                }
                var mean = sum / count;
                return sumSquares / count - mean * mean < soglia;
            }
        }
    }
}
