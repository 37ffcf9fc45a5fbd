/*
 * Reads QR codes with the device camera, either as one scan that returns the decoded text or as a
 * continuous, cancellable QR scan whose results go to an injected delegate service. The
 * constructor prepares reusable scanning options whose camera-resolution choice comes from the
 * display's aspect ratio. In the continuous path, the shared onScan flag makes results arriving
 * while the delegate is still handling one get dropped. The delegate receives a callback that
 * cancels the token source, which ends the scan session that OpenScanner awaits.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Acr.UserDialogs;
using AppCore;
using AppCore.Interfaces;

using Build = Nostromo.Build;
using Nostromo.Interfaces;
using Nostromo.Navigation;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;

using ZXing.Mobile;

using Plugin.Media;

using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace EventsApp.Core
{
    public class QrCodeModule : IAppModule
    {
        /// <summary>
        /// Set by handleScanResult for the length of one delegate call and read by the OpenScanner
        /// result callback, so results arriving meanwhile are ignored instead of being handled
        /// twice.
        /// </summary>
        private bool onScan = false;

        public IAppCoreContext Context { get; set; }
        public IAppCatalog Catalog { get; set; }
        public NavigationPages Pages { get; set; }
        public IRestAppModule RestClient { get; set; }

        Interfaces.QRCodeScanResultDelegateService scanDelegate;



        MobileBarcodeScanningOptions mobileScanningOptions;

        public QrCodeModule(IAppCatalog catalog,
            NavigationPages pages,
            IRestAppModule restClient,
            Interfaces.QRCodeScanResultDelegateService scanDelegate
            )
        {
            Catalog = catalog;
            Pages = pages;
            RestClient = restClient;

            this.scanDelegate = scanDelegate;

            // These options serve only ScanCode; OpenScanner builds its own options restricted to
            // QR codes.
            mobileScanningOptions = new MobileBarcodeScanningOptions(){
                CameraResolutionSelector = (List<CameraResolution> l) =>{
                    return SelectLowestResolutionMatchingDisplayAspectRatio(l);
                },
                DisableAutofocus = false,
                TryHarder = false,
                UseNativeScanning = false
            };


   
        }


        /// <summary>
        /// Returns the decoded text, or an empty string when permission is refused, the scan yields
        /// nothing, or the scanner throws, since every exception is swallowed.
        /// </summary>
        public async Task<string> ScanCode() {
            string code = string.Empty;

            var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            if (permissionStatus != PermissionStatus.Granted) {
                var resPerm = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);
                // Once the user grants the camera, the method calls itself so that the granted
                // branch performs the scan; a refusal falls through and returns the empty code.
                if (resPerm.Any(kv => kv.Key == Permission.Camera && kv.Value == PermissionStatus.Granted)) return await ScanCode();
            }
            else {
                var scanner = new MobileBarcodeScanner();
                 try
                 {

                    ZXing.Result scanResult = await scanner.Scan(mobileScanningOptions);

                     if(scanResult != null && !string.IsNullOrEmpty(scanResult.Text)) {
                         code = scanResult.Text;
                     }
                 }
                 catch(Exception) {

                 }
            }

            return code;
        }

        /// <summary>
        /// Keeps only camera resolutions whose width/height ratio lies within 0.1 of the display's
        /// height/width ratio, and returns null when none qualify or the list is empty.
        /// </summary>
        public CameraResolution SelectLowestResolutionMatchingDisplayAspectRatio (List<CameraResolution> availableResolutions)
            {
            CameraResolution result = null;

            //aspect tolerance
            double aspectTolerance = 0.1;

            //get device aspect ratio
            double displayRatioHeight = Measures.DisplayHeight_Pixel;
            double displayRatioWidth = Measures.DisplayWidth_Pixel;
            // Example: a 1080x1920 portrait display gives 1920/1080 ≈ 1.778; a 1280x720 camera
            // mode (1.778) passes the filter, while 640x480 (1.333, off by 0.444) is dropped.
            double targetRatio= displayRatioHeight / displayRatioWidth;

            double minDiff = displayRatioHeight;
            double minCamResDiff = double.MaxValue;

            var filtered = availableResolutions
                //filter out those resolutions which are not within the tolerance
                .Where(r => Math.Abs((double)r.Width / (double)r.Height - targetRatio) < aspectTolerance);

            // result is reassigned on every pass, so it holds the last resolution that survived
            // the filter; minCamResDiff is tracked but not used to choose.
            foreach (var curRes in filtered) {
                if (Math.Abs(curRes.Height - minDiff) < minCamResDiff) {
                    minCamResDiff = Math.Abs(curRes.Height - minDiff);
                }
                result = curRes;
            }

            return result;

            }





   




        /// <summary>
        /// Runs a continuous QR-only scan and returns only after the scanner's Scan call completes,
        /// which the cancellation token requested from the delegate callback can bring about.
        /// </summary>
        public async Task OpenScanner(IPageNavigator navigator, string topText, string bottomText, bool flashOn = false)
        {
            var scanner = new MobileBarcodeScanner();

            bool autoSet = false;

            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken cancellationToken = cts.Token;

            await scanner.Scan(new ScanningOptions() {
                AutoRotate = true,
                CancellationToken = cancellationToken,
                DelayBetweenContinuousScans = 0,
                TryHarder = false,
                PossibleFormats = new List<BarcodeFormat>()
                {
                    BarcodeFormat.QR_CODE
                }
            },
                async (result) => {

                    // Both checks drop results while a previous one is still being handled or
                    // after cancellation, so the delegate sees at most one result at a time.
                    if(onScan) return;
                    if(cancellationToken.IsCancellationRequested) return;

                    await handleScanResult(result, navigator, cts);
                },
                () =>
                {

                    // This callback returns false once the scanner stops analysing or cancellation
                    // is requested, switching the torch off in the cancelled case; otherwise it
                    // triggers autofocus and returns true.
                    if(!scanner.IsAnalyzing) return false;

                    if(!cancellationToken.IsCancellationRequested && scanner != null) {
                        scanner.AutoFocus();

                        if(autoSet && flashOn) scanner.Torch(true);
                        return true;
                    }

                    if(scanner != null) scanner.Torch(false);


                    return false;

                });

            scanner = null;
        }

        /// <summary>
        /// onScan is reset in the finally block, so a throwing delegate does not leave later
        /// results blocked.
        /// </summary>
        private async Task handleScanResult(Result scanResult, IPageNavigator navigator, CancellationTokenSource cts)
        {
            try   
            {
                if (scanResult != null) {
                    onScan = true;
                    
                        // The callback given to the delegate cancels and disposes the source only
                        // if it has not already been cancelled, so calling it twice does no harm.
                        await scanDelegate.HandleScanResult(scanResult.Text, 
                        () => {
                            if(cts != null)
                            {
                                if(!cts.Token.IsCancellationRequested) {
                                    cts.Cancel();
                                    cts.Dispose();
                                    cts = null;
                                }
                            }
                        },
                        navigator
                        );
                }
            }
            finally {
                onScan = false;
            }
        }
    }
}
