// Stand-in for ZXing.Mobile (package ZXing.Net.Mobile, with the continuous Scan overload the app
// calls): the camera is the image file named by the setting EVENTSAPP_SCAN_FILE, whose pixels
// (read with SkiaSharp) are decoded with ZXing.Net. With no such file the camera view is closed
// at once, as a person would close it: no result. A continuous scan reads the file again while it
// changes, and closes when it shows nothing new.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms.Platform.Text;

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    public class MobileBarcodeScanningOptions
    {
        public Func<List<CameraResolution>, CameraResolution> CameraResolutionSelector { get; set; }

        public bool DisableAutofocus { get; set; }

        public bool TryHarder { get; set; }

        public bool UseNativeScanning { get; set; }
    }

    public class ScanningOptions
    {
        public bool AutoRotate { get; set; }

        public CancellationToken CancellationToken { get; set; }

        /// <summary>Milliseconds between two reads of the camera.</summary>
        public int DelayBetweenContinuousScans { get; set; }

        public bool TryHarder { get; set; }

        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class MobileBarcodeScanner
    {
        /// <summary>Least pause between two reads of the camera in a continuous scan.</summary>
        static readonly TimeSpan minimumPause = TimeSpan.FromMilliseconds(500);

        public bool IsAnalyzing { get; private set; }

        public bool IsTorchOn { get; private set; }

        /// <summary>Reads the camera once; null when nothing is read or the camera is closed.</summary>
        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            return Task.Run(() =>
            {
                var bitmap = OpenCamera();
                if (bitmap == null)
                    return null;
                using (bitmap)
                {
                    var chosen = options.CameraResolutionSelector?.Invoke(new List<CameraResolution> { new CameraResolution { Width = bitmap.Width, Height = bitmap.Height } });
                    if (chosen != null)
                        Screen.Notice($"Camera resolution {chosen.Width}x{chosen.Height}");
                    return Decode(bitmap, options.TryHarder, false, null);
                }
            });
        }

        /// <summary>
        /// Reads the camera again and again, handing each code read to onResult, while keepScanning
        /// says so, the token is not cancelled and the image changes.
        /// </summary>
        public async Task Scan(ScanningOptions options, Action<Result> onResult, Func<bool> keepScanning)
        {
            IsAnalyzing = true;
            DateTime lastRead = default;
            try
            {
                while (!options.CancellationToken.IsCancellationRequested && keepScanning())
                {
                    var file = Environment.GetEnvironmentVariable("EVENTSAPP_SCAN_FILE");
                    var written = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : default;
                    if (lastRead != default && written == lastRead)
                    {
                        Screen.Notice("Camera: nothing new to read; closed");
                        return;
                    }
                    lastRead = written;
                    var bitmap = OpenCamera();
                    if (bitmap == null)
                        return;
                    Result result;
                    using (bitmap)
                        result = Decode(bitmap, options.TryHarder, options.AutoRotate, options.PossibleFormats);
                    if (result != null)
                        onResult(result);

                    var pause = TimeSpan.FromMilliseconds(Math.Max(options.DelayBetweenContinuousScans, minimumPause.TotalMilliseconds));
                    try
                    {
                        await Task.Delay(pause, options.CancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            }
            finally
            {
                IsAnalyzing = false;
            }
        }

        public void AutoFocus()
        {
            // A still image is always in focus.
        }

        public void Torch(bool on)
        {
            if (on != IsTorchOn)
                Screen.Notice(on ? "Torch on" : "Torch off");
            IsTorchOn = on;
        }

        static SKBitmap OpenCamera()
        {
            var file = Environment.GetEnvironmentVariable("EVENTSAPP_SCAN_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Screen.Notice("Camera: no image to scan (setting EVENTSAPP_SCAN_FILE); closed");
                return null;
            }
            using (var decoded = SKBitmap.Decode(file))
            {
                if (decoded == null)
                {
                    Screen.Notice($"Camera: {file} is not an image; closed");
                    return null;
                }
                return decoded.Copy(SKColorType.Bgra8888);
            }
        }

        static Result Decode(SKBitmap bitmap, bool tryHarder, bool autoRotate, List<BarcodeFormat> formats)
        {
            var reader = new BarcodeReaderGeneric { AutoRotate = autoRotate };
            reader.Options.TryHarder = tryHarder;
            if (formats != null)
                reader.Options.PossibleFormats = formats;
            var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var result = reader.Decode(source);
            Screen.Notice(result != null ? $"Camera read {result.BarcodeFormat}: {result.Text}" : "Camera: no code read");
            return result;
        }
    }
}
