/*
 * Turns JSON cell descriptions into cell view models for list pages and gives each cell a tap
 * command. ConvertCellToVM reads one item's "cellType" and "payload" and builds the matching view
 * model, filling defaults for missing fields. It then sets the shared fields (order, title, route,
 * background, update badge) and attaches a command built by GetCommandFromActionType. Image
 * references go through ConvertImageSource, which may block while content is fetched through
 * Contents. Commands are disabled while IsBusy is true, their exceptions are logged with the cell
 * GUID, and subclasses do the actual navigation in NavigateTo.
 */
namespace EventsApp.Core
{
    using AppCore.Interfaces;
    using AppCore.Logging;
    using EventsApp.Core.Interfaces;
    using Nostromo.Navigation;
    using Nostromo.Utils;
    using Newtonsoft.Json.Linq;
    using ReactiveUI;
    using System;
    using System.Collections.Generic;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;

    /// <summary>
    /// Contents and PM are read during conversion. If either is unset, the resulting exception is
    /// caught, so the cell keeps its raw image reference or gets no update badge.
    /// </summary>
    public abstract class ListBaseViewModel : BaseViewModel
    {
        /// <summary>
        /// Cell commands pass the cell's route, its GUID, an optional channel override and the cell
        /// title. Multi-button taps pass a null channel and leave the title empty.
        /// </summary>
        protected abstract Task NavigateTo(string routeTo, string buttonId, string overrideChannel, string buttonTitle = "");

        public IAppContentModule Contents { get; set; }
        public ProfilesModule PM { get; set; }

        public ListBaseViewModel(IAppCoreContext context) : base(context)
        {
        }

        /// <summary>
        /// A missing "cellType" throws here, and a missing payload throws for every type that reads
        /// it. Unknown types fall back to a plain text cell.
        /// </summary>
        protected BaseCellViewModel ConvertCellToVM(JToken item)
        {
            var payload = item["payload"];
            var cellType = item["cellType"].ToString();

            BaseCellViewModel listCell;
            switch (cellType)
            {
                case "text":
                    // Text cells always get font size 20, whatever the payload says.
                    listCell = new TextCellViewModel
                    {
                        TextColor = payload["textColor"]?.Value<string>() ?? "textColor",
                        ShowArrow = payload["showArrow"]?.Value<bool>() ?? false,
                        FontName = payload["fontName"]?.Value<string>() ?? "Primary-Regular",
                        FontSize = 20,
                    };
                    break;
                case "primaryColorButton":
                    // Colour buttons take their text and background colours from the theme, and
                    // the item's backgroundColor is not applied to them later.
                    listCell = new HomeButtonCellViewModel
                    {
                        TextColor = ColorTheme.AlternativeTextColor.ToString(),
                        BackgroundColor = ColorTheme.PrimaryColor.ToString(),
                    };
                    break;
                case "secondaryColorButton":
                    listCell = new HomeButtonCellViewModel
                    {
                        TextColor = ColorTheme.AlternativeTextColor.ToString(),
                        BackgroundColor = ColorTheme.SecondaryColor.ToString()
                    };
                    break;
                case "image":
                    listCell = this.GetImageCell(payload);
                    break;
                case "imageText":
                    // Without "aspectRatio" the height stays 0. Otherwise it is the display width
                    // in dpi divided by the ratio, e.g. 360 / 1.5 = 240.
                    var cellAspectRatio = (float)0.0;
                    if (payload["aspectRatio"] != null)
                    {
                        cellAspectRatio = (float)Measures.DisplayWidth_Dpi / (payload["aspectRatio"].Value<float>());
                    }
                    float fontSize = 0;
                    String strCellFontSize = payload["fontSize"]?.Value<string>() ?? "";
                    // A missing, non-numeric, zero or negative "fontSize" falls back to 14, so
                    // "abc" or "-2" give 14 and "18" gives 18.
                    if (!float.TryParse(strCellFontSize, out fontSize) || fontSize <= 0)
                    {
                        fontSize = 14;
                    }
                    listCell = new ImageAndTextViewModel
                    {
                        ImgSource = this.ConvertImageSource(payload.Value<string>("imgSource"), Measures.DisplayWidth_Pixel) ?? "",
                        TextColor = payload["textColor"]?.Value<string>() ?? "textColor",
                        HAlignment = payload["horizontalAlignment"]?.Value<string>() ?? "Start",
                        VAlignment = payload["verticalAlignment"]?.Value<string>() ?? "Start",
                        FontName = payload["fontName"]?.Value<string>() ?? "Primary-Regular",
                        ShowOverlay = payload["showOverlay"]?.Value<bool>() ?? false,
                        CellHeight = cellAspectRatio,
                        FontSize = fontSize,
                    };
                    break;
                case "checkfield":
                    listCell = new CheckFieldViewModel();
                    break;
                case "subtitle":
                    listCell = new TitleTextCellViewModel();
                    break;
                case "title":
                    listCell = new TitleTextCellViewModel
                    {
                        LabelStyle = LabelStyleEnum.title
                    };
                    break;
                case "sezione":
                    listCell = new SezioneViewModel();
                    break;
                case "multibutton":
                    listCell = this.GetMultiButtonCell(payload);
                    break;
                case "separator":
                    var sepvm = new ListSeparatorViewModel();
                    // The height is the payload "cellHeight" divided by Density but never below 1.
                    // For example, 6 at density 3 gives 2, and a missing value gives 1.
                    sepvm.CellHeight = Math.Max((payload["cellHeight"]?.Value<float>() ?? 0f) / Measures.Density, 1);
                    sepvm.HorizontalPadding = payload["paddingH"]?.Value<int>() ?? 0;
                    // The background colour is read from the item, not the payload, and a missing
                    // key throws here.
                    sepvm.BackgroundColor = item["backgroundColor"].ToString();
                    sepvm.Ordine = item["ordine"]?.Value<int>() ?? 0;
                    sepvm.SeparatorBackgroundColor = payload["separatorBackgroundColor"]?.Value<string>() ?? "separatorBackgroundColor";
                    listCell = sepvm;
                    break;
                default:
                    listCell = new TextCellViewModel
                    {
                        TextColor = payload["textColor"]?.Value<string>() ?? "textColor",
                        ShowArrow = payload["showArrow"]?.Value<bool>() ?? false,
                        FontName = payload["fontName"]?.Value<string>() ?? "Primary-Regular",
                        FontSize = 20,
                    };
                    break;
            }

            if (listCell is BaseTextCellViewModel)
            {
                var vm = listCell as BaseTextCellViewModel;
                // An empty text colour from the payload is replaced by the "textColor" key.
                vm.TextColor = string.IsNullOrEmpty(vm.TextColor) ? "textColor" : vm.TextColor;
                vm.FontName = string.IsNullOrEmpty(vm.TextColor) ? "Primary-Regular" : vm.FontName;
            }
            if (listCell is ImageAndTextViewModel)
            {
                var vm = listCell as ImageAndTextViewModel;
                // Empty alignment strings fall back to "Start"; missing ones were already
                // defaulted in the switch.
                vm.HAlignment = string.IsNullOrEmpty(vm.HAlignment) ? "Start" : vm.HAlignment;
                vm.VAlignment = string.IsNullOrEmpty(vm.VAlignment) ? "Start" : vm.VAlignment;
            }

            // These shared fields are applied after the type-specific setup, so they overwrite
            // anything the switch set for the same properties.
            listCell.Ordine = item["ordine"]?.Value<int>() ?? 0;
            listCell.Title = item.Value<string>("title");
            listCell.RouteTo = item.Value<string>("routeTo") ?? "";
            string cellGUID = item.Value<string>("cellGUID") ?? null;
            // The command is built per cell and captures this view model, so a tap can clear its
            // HasUpdates flag.
            listCell.ItemCommand = this.GetCommandFromActionType(item, listCell);
            // Every cell except the two colour buttons takes "backgroundColor" from the item,
            // which may be null.
            if (!cellType.Equals("secondaryColorButton") && !cellType.Equals("primaryColorButton"))
            {
                listCell.BackgroundColor = item.Value<string>("backgroundColor");
            }


            //Se nel prossimo blocco try si verifica un errore probabilmente bisogna configurare il server
            //per includere il relativo parametro.
            try
            {
                // A missing "lastUpdate", or a failing access check, lands in the catch below and
                // leaves HasUpdates at its default.
                var lastUpdate = item["lastUpdate"].Value<DateTime>();
                // The badge shows only when the cell has a route and the access check for cellGUID
                // since lastUpdate returns false.
                listCell.HasUpdates = !PM.HasUserAccessedToButtonSince(cellGUID, lastUpdate) && !string.IsNullOrEmpty(listCell.RouteTo);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                // This returns the same cell as the normal path, so errors in this block never
                // reach the caller.
                return listCell;
            }


            return listCell;
        }

        /// <summary>
        /// The item values are read once, when the command is built, and captured by the closure.
        /// The switch on actionType runs on each execution, and any unrecognised or missing
        /// actionType navigates to the cell's route.
        /// </summary>
        protected ICommand GetCommandFromActionType(JToken item, BaseCellViewModel vm)
        {
            var buttonId = item.Value<string>("cellGUID") ?? null;
            var overrideChannel = item["override-channel"]?.Value<string>() ?? null;
            var overrideLang = item["override-lang"]?.Value<string>() ?? null;
            string actionType = item.Value<string>("actionType") ?? null;
            var result = ReactiveCommand.CreateFromTask( async () =>
                {
                    // Every action except the language change first awaits BeforeNavigateFromMenu.
                    switch ( actionType )
                    {
                        case "mainpage":
                            await BeforeNavigateFromMenu();
                            await Navigator.PopToRootAsync(true);
                            break;
                        case "logout":
                            await BeforeNavigateFromMenu();
                            await Logout();
                            break;
                        case "cambiolingua":
                            await ChangeLanguage();
                            break;
                        case "profilo":
                            await BeforeNavigateFromMenu();
                            await GoToProfiloPage();
                            break;
                        case "changePassword":
                            await BeforeNavigateFromMenu();
                            await GoToChangePasswordPage();
                            break;
                        case "about":
                            await BeforeNavigateFromMenu();
                            await GoToAboutPage();
                            break;
                        default:
                            await BeforeNavigateFromMenu();
                            await GoToPage(item, vm, buttonId, overrideChannel, overrideLang);
                            break;
                    }
                },
                this.WhenAnyValue(x => x.IsBusy).Select(i=>!i));

            // Subscribing to ThrownExceptions keeps command errors from reaching ReactiveUI's
            // default exception handler.
            return LogTapErrors(result, buttonId);

        }

        /// <summary>
        /// Does nothing if IsBusy is already true. The loader covers the navigation plus a 200 ms
        /// delay and is disposed even if NavigateTo throws.
        /// </summary>
        async Task GoToPage(JToken item, BaseCellViewModel vm, string buttonId, string overrideChannel, string overrideLang)
        {
            if (!IsBusy)
            {
                using (Loader.Loading(""))
                {
                    // The override keys are stored in the context only when a channel override is
                    // present, so a language override on its own is not stored.
                    if (overrideChannel != null)
                    {
                        Context.SetItem("override-channel", overrideChannel);
                        Context.SetItem("override-lang", overrideLang);
                    }
                    // The badge is cleared before navigating, so it stays cleared even if the
                    // navigation fails.
                    vm.HasUpdates = false;
                    await NavigateTo(vm.RouteTo, buttonId, overrideChannel, item["title"].ToString());
                    await Task.Delay(200);
                }
            }
        }

        /// <summary>
        /// Resolves an image reference to something the view can load. Null stays null, strings
        /// starting with "http" pass through, "Resource:name" yields the text after the colon, and
        /// anything else is treated as a content key, fetched for the given size and mapped to a
        /// local path.
        /// </summary>
        private string ConvertImageSource(string img, int forsize = -1)
        {
            if (img == null)
            {
                return null;
            }
            if (img.StartsWith("http"))
            {
                return img;
            }
            try
            {
                if (img.StartsWith("Resource:"))
                {
                    // Only the second colon-separated segment is kept, so "Resource:a:b" gives
                    // "a".
                    return img.Split(':')[1];
                }
                else
                    if (!this.Contents.IsFetchedForSize(img, forsize))
                    Task.Run(() => this.Contents.FetchForSize(new string[] { img }, forsize)).Wait();

                return this.Contents.GetLocalPathForSize(img, forsize);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                // On any failure the raw reference is returned unchanged.
                return img;
            }
        }


        /// <summary>
        /// Receives the payload, not the whole item. With an "auto" aspect (case-insensitive) and
        /// an aspectRatio, the height is the display width in dpi divided by the ratio. "auto"
        /// without a ratio returns an auto-size cell instead, and other aspects use "cellHeight" or
        /// 0.
        /// </summary>
        private BaseCellViewModel GetImageCell(JToken item)
        {
            var imgAspect = item["imgAspect"]?.Value<string>() ?? "aspectfit";
            var res = new ImageCellViewModel
            {
                ImgSource = this.ConvertImageSource(item.Value<string>("imgSource"), Measures.DisplayWidth_Pixel) ?? "",
                ImgAspect = imgAspect
            };
            if (imgAspect.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                var ratioToken = item["aspectRatio"];
                if (ratioToken == null)
                    return new ImageAutoSizeCellViewModel
                    {
                        ImgSource = this.ConvertImageSource(item.Value<string>("imgSource"), Measures.DisplayWidth_Pixel) ?? "",
                        ImgAspect = imgAspect
                    };
                var ratio = ratioToken.Value<float>();
                res.CellHeight = (float) Measures.DisplayWidth_Dpi / ratio;
            }
            else
            {
                res.CellHeight = item["cellHeight"]?.Value<float>() ?? 0;
            }
            return res;
        }


        /// <summary>
        /// Receives the payload. buttonStyle sets how many buttons fit on a page: "1button" gives
        /// 1, "2button" gives 2, and anything else, null included, gives 3. Only "square" turns
        /// paging off.
        /// </summary>
        private MultiButtonCellViewModel GetMultiButtonCell(JToken item)
        {
            var buttonStyle = item["buttonStyle"]?.Value<string>() ?? null;
            var res = new MultiButtonCellViewModel
            {
                PagingEnabled = (buttonStyle != "square"),
            };
            switch (buttonStyle)
            {
                case "1button":
                    res.ItemPerPage = 1;
                    break;
                case "2button":
                    res.ItemPerPage = 2;
                    break;
                case "3button":
                case "square":
                default:
                    res.ItemPerPage = 3;
                    break;
            }
            res.Style = buttonStyle;
            var multiButtonList = new List<MultiButtonModel>();
            var imagesList = item["cells"]?.Value<JArray>() ?? null;

            // The aspect ratio comes from the first button only and is height/width, e.g. 200/300
            // ≈ 0.667. An empty "cells" array leaves the ratio at 0.
            var height = (imagesList?.First?["imageHeight"]?.Value<int>() ?? 0);
            var width = (imagesList?.First?["imageWidth"]?.Value<int>() ?? 0);
            double aspectRatio = 0;
            if (width > 0 && height > 0)
            {
                aspectRatio = ((double)(height)) / ((double)width);
            }

            float fontSize = 0;
            String strFontSize = item["fontSize"]?.Value<string>() ?? "";
            if (!float.TryParse(strFontSize, out fontSize) || fontSize <= 0)
            {
                fontSize = 14;
            }

            // The height is the display width times the height/width ratio, divided across the
            // visible buttons. For example, 360 dpi with ratio 0.667 and 3 buttons per page gives
            // about 80.
            res.CellHeight = ((float)Measures.DisplayWidth_Dpi) * (float)aspectRatio / (float)res.ItemPerPage;
            // "timeScroll" is given in seconds and is stored in milliseconds.
            res.TimeScroll = this.normalizeTimer(item["timeScroll"]?.Value<int>() ?? 0);
            res.IsPageIndicatorVisible = item["showPageIndicator"]?.Value<bool>() ?? false;
            res.FontName = item["fontName"]?.Value<string>() ?? "Primary-Regular";
            res.TextColor = item.Value<string>( "textColor" ) ?? "textColor";
            res.BackgroundColor = item.Value<string>( "backgroundColor" ) ?? "backgroundColor";
            res.FontSize = fontSize;

            if (imagesList != null)
            {
                foreach (var item2 in imagesList)
                {
                    // Each button parses its own fontSize into the shared variable; the cell-level
                    // size is already stored in res.FontSize.
                    String strItemFontSize = item2["fontSize"]?.Value<string>() ?? "";
                    if ( !float.TryParse( strItemFontSize, out fontSize ) || fontSize <= 0 )
                    {
                        fontSize = 14;
                    }
                    multiButtonList.Add( new MultiButtonModel
                    {
                        Title = item2["title"]?.Value<string>() ?? "",
                        ImageSource = this.ConvertImageSource( item2["imageSource"]?.Value<string>() ?? null, Measures.DisplayWidth_Pixel / res.ItemPerPage) ?? "",
                        TextColor = item2.Value<string>("textColor") ?? "textColor",
                        ShowOverlay = item2["showOverlay"]?.Value<bool>() ?? false,
                        FontName = item2.Value<string>("fontName") ?? "Primary-Regular",
                        FontSize = fontSize,
                        HAlignment = item2["horizontalAlignment"]?.Value<string>() ?? "Start",
                        VAlignment = item2["verticalAlignment"]?.Value<string>() ?? "Start",
                        TapCommand = this.LogTapErrors(ReactiveCommand.CreateFromTask(()=>{
                            return this.NavigateTo(item2["routeTo"]?.Value<string>(), item2["cellGUID"]?.Value<string>(), null);
                        }), item2["cellGUID"]?.Value<string>())
                    });
                }

            }
            res.DataSource = multiButtonList;
            return res;
        }

        /// <summary>
        /// Converts seconds to milliseconds, except that 1 second becomes 1500 ms. For example, 2
        /// gives 2000 and 0 stays 0.
        /// </summary>
        private int normalizeTimer(int scrollTimer){
            var newTimer = scrollTimer * 1000;
            if( newTimer == 1000 ){
                newTimer += 500; //valore default.
            }

            return newTimer;
        }

        /// <summary>
        /// The subscription lasts as long as the command. The same command is returned so the call
        /// can wrap a command inline.
        /// </summary>
        private ReactiveCommand<Unit, Unit> LogTapErrors(ReactiveCommand<Unit, Unit> command, string buttonId)
        {
            command.ThrownExceptions.Subscribe(x =>
            {
                logger.ErrorException(
                    "error navigating to cell: {0}",
                    x,
                    new object[]
                    {
                        buttonId
                    });
            });
            return command;
        }


        /// <summary>
        /// The property names match the JSON keys of a text cell payload.
        /// </summary>
        protected class TextCellPayload
        {
            public string textColor { get; set; }
            public bool showArrow { get; set; }
            public string fontName { get; set; }
            public string fontStyle { get; set; }
        }


        /// <summary>
        /// Mirrors the top-level keys of a cell item, with the payload typed as a text payload.
        /// </summary>
        protected class ListCellObject
        {
            public string cellType { get; set; }
            public TextCellPayload payload { get; set; }
            public int ordine { get; set; }
            public string title { get; set; }
            public string routeTo { get; set; }
            public string backgroundColor { get; set; }
        }

    }
}
