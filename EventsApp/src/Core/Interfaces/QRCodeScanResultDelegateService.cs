/*
 * Routes a scanned QR text one of three ways. Texts starting with http or www navigate inside the
 * app; for links containing "sa/qrcode" only the last path segment is used as the route. Texts
 * starting with "sa:callback" post their last segment to /qrcode/read for the current channel and
 * then act on the JSON reply. Anything else shows a "NotALink" alert. For server actions prefixed
 * "alert:", the scanner is closed after navigation completes; otherwise it is closed first.
 */
using System.Linq;
using Nostromo.Interfaces;
using AppCore.Interfaces;
using System.Threading.Tasks;
using Acr.UserDialogs;
using System;
using AppCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EventsWS;

namespace EventsApp.Core.Interfaces
{
    public class QRCodeScanResultDelegateService : IAppModule
    {
        public IAppCoreContext Context { get ; set ; }
        public IAppCatalog Catalog { get; set; }
        public NavigationPages Pages { get; set; }
        public IRestAppModule RestClient { get; set; }
        public QRCodeScanResultDelegateService(IAppCatalog catalog, NavigationPages pages, IRestAppModule restClient)
        {
            Catalog = catalog;
            Pages = pages;
            RestClient = restClient;
        }

        /// <summary>
        /// Handles QR answers from server
        /// </summary>            
        public async Task HandleScanResult(string scanResultText, System.Action scannerCancel, Nostromo.Interfaces.IPageNavigator navigator)
        {
            if (scanResultText.StartsWith("http", StringComparison.OrdinalIgnoreCase) || scanResultText.StartsWith("www", StringComparison.OrdinalIgnoreCase))
            {
                if (scanResultText.Contains("sa/qrcode", StringComparison.OrdinalIgnoreCase))
                {
                    var urlParts = scanResultText.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    var routeTo = urlParts.Last();                    
                    var uiCommand = Nostromo.Container.Default.Resolve<IUserCommand>();
                    scannerCancel();
                    uiCommand.OpenInMainThread(async () => {
                        await Pages.NavigatePage(routeTo, navigator);    
                    });
                }
                else            
                {                    
                    // The whole scanned text is used as the route when the link has no "sa/qrcode"
                    // part.
                    var uiCommand = Nostromo.Container.Default.Resolve<IUserCommand>();
                    scannerCancel();
                    uiCommand.OpenInMainThread(async () => {
                        await Pages.NavigatePage(scanResultText, navigator);
                    });
                }
            }
            else if (scanResultText.StartsWith($"sa:callback", StringComparison.OrdinalIgnoreCase))
            {                                
                // Example: "sa:callback/XYZ" gives qrCode "XYZ"; a text with no slash is passed
                // whole.
                var urlParts = scanResultText.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var qrCode = urlParts.Last();                

                // Channel comes from the shared context, is empty when unset, and is lowercased
                // into the query string.
                var channel = ((string)this.Context.GetItem("AppPages.Channel") ?? "");

                var route = $"/qrcode/read?channel={channel.ToLower()}";

                var readRequest = new QRCodeReadRequest
                {
                    QrCodeData = qrCode,
                };
                RestResponse restResponse;                
                using (UserDialogs.Instance.Loading())
                {
                    var restTask = RestClient.Post(route, JsonConvert.SerializeObject(readRequest));
                    // Waiting on a one second delay as well keeps the loading dialog up for at
                    // least a second. Result does not block afterwards, because the task has
                    // already completed.
                    await Task.WhenAll(Task.Delay(1000), restTask);
                    restResponse = restTask.Result;
                }
                if (restResponse.Success)
                {
                    var resultObj = restResponse.ContentAs<JObject>();
                    // The "success" token is converted with ToString and parsed, so a JSON true
                    // becomes "True" and parses; a missing token throws here.
                    var success = bool.Parse(resultObj["success"].ToString());
                    if (success)
                    {
                        if (resultObj["payload"]?["action"] != null )
                        {
                            var action = resultObj["payload"]?["action"].ToString();                            
                            var uiCommand = Nostromo.Container.Default.Resolve<IUserCommand>();
                            // Navigation is awaited through the completion source, so the scanner
                            // is closed only once the alert navigation has finished on the main
                            // thread.
                            if (action.StartsWith("alert:"))
                            {
                                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                                uiCommand.OpenInMainThread(async () =>
                                {
                                    await Pages.NavigatePage(action, navigator);
                                    tcs.TrySetResult(true);
                                });                                
                                await tcs.Task;
                                scannerCancel();
                            }
                            else
                            {
                                scannerCancel(); // close scanner page first, then navigate in main UI thread
                                uiCommand.OpenInMainThread(async () =>
                                {
                                    await Pages.NavigatePage(action, navigator);
                                });
                            }
                        }
                        else
                        {
                            // Simple confirmation
                            UserDialogs.Instance.Toast(Catalog.GetValue("AccreditedOk"));
                        }
                    }
                    else
                    {
                        // The first element of "errors" is used as a catalog key for the alert
                        // text.
                        var error = resultObj["errors"].AsEnumerable().First().ToString();
                        await UserDialogs.Instance.AlertAsync(Catalog.GetValue(error));
                    }
                }
                else
                {
                    // Non-success HTTP responses show a generic communication error and ignore any
                    // body.
                    await UserDialogs.Instance.AlertAsync(Catalog.GetValue("CommunicationError"));
                }                
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(Catalog.GetValue("NotALink"));
            }
        }
    }
}
