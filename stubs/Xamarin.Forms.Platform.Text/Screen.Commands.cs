// Stand-in for the phone's screen: prints the page after each change and takes the person's
// commands (tap N, type N TEXT, back, up, leave, return, notification, quit) instead of a finger
// (README, "Stand-ins").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    public static partial class Screen
    {
        static TextWriter _output = Console.Out;
        static Timer _debounce;
        static Application _app;
        static int _syncPending;
        static readonly PropertyInfo _platformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static List<Page> _shownPages = new List<Page>();
        static string _shown;

        /// <summary>
        /// Shows the app on the text screen and takes commands from input (stdin by default) until
        /// `quit` or its end, then stops.
        /// </summary>
        public static void Run(Application app, TextReader input = null, TextWriter output = null)
        {
            input = input ?? Console.In;
            Start(app, output);
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Execute(line);
                }
                catch (Exception ex)
                {
                    Write($"? {ex.GetBaseException().Message}");
                }
            }
            Stop();
        }

        /// <summary>
        /// Shows the app's pages on the text screen (they appear and disappear as they are shown) and,
        /// after each change, prints the screen to output (stdout by default) once changes stop for
        /// 200 ms. Commands come through <see cref="Execute"/>.
        /// </summary>
        public static void Start(Application app, TextWriter output = null)
        {
            _output = output ?? Console.Out;
            _app = app;
            app.PropertyChanged += OnChange;
            app.ModalPushed += OnChange;
            app.ModalPopped += OnChange;
            app.DescendantAdded += OnChange;
            app.DescendantRemoved += OnChange;
            MessagingCenter.Subscribe<Page, AlertArguments>(app, Page.AlertSignalName, (page, alert) =>
            {
                var dialog = new Dialog { Title = alert.Title, Message = alert.Message, Back = () => alert.SetResult(false) };
                if (alert.Accept != null)
                {
                    dialog.Button(alert.Accept, () => alert.SetResult(true));
                }
                Show(dialog.Button(alert.Cancel, () => alert.SetResult(false)));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(app, Page.ActionSheetSignalName, (page, sheet) =>
            {
                var dialog = new Dialog { Title = sheet.Title, Back = () => sheet.SetResult(sheet.Cancel) };
                foreach (var text in new[] { sheet.Destruction }.Concat(sheet.Buttons).Concat(new[] { sheet.Cancel }).Where(t => t != null))
                {
                    dialog.Button(text, () => sheet.SetResult(text));
                }
                Show(dialog);
            });
            _debounce = _debounce ?? new Timer(_ => Device.BeginInvokeOnMainThread(Print));
            Changed();
        }

        /// <summary>The screen goes dark: nothing more is printed, open dialogs are gone.</summary>
        public static void Stop()
        {
            var app = _app;
            if (app == null)
            {
                return;
            }
            _app = null;
            _shownPages.Clear();
            lock (_dialogs)
            {
                _dialogs.Clear();
            }
            app.PropertyChanged -= OnChange;
            app.ModalPushed -= OnChange;
            app.ModalPopped -= OnChange;
            app.DescendantAdded -= OnChange;
            app.DescendantRemoved -= OnChange;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(app, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(app, Page.ActionSheetSignalName);
        }

        static void OnChange(object sender, EventArgs e)
        {
            Changed();
        }

        /// <summary>Something on the screen changed: print it again once changes stop for 200 ms.</summary>
        public static void Changed()
        {
            // What drawing itself sets off (rows built, cells bound) is no change to print.
            if ((_drawing && !Device.IsInvokeRequired) || _app == null)
            {
                return;
            }
            _debounce?.Change(200, Timeout.Infinite);
            if (Interlocked.Exchange(ref _syncPending, 1) == 0)
            {
                Device.BeginInvokeOnMainThread(ShowPages);
            }
        }

        /// <summary>The current screen as text, numbered as `tap N` / `type N` take it.</summary>
        public static string Render()
        {
            return OnUi(() =>
            {
                if (_app != null)
                {
                    ShowPages();
                }
                return Draw();
            });
        }

        /// <summary>Runs a command (`tap N`, `type N TEXT`, `back`, `up`, or one of <see cref="Phone"/>) against the screen as it is now.</summary>
        public static void Execute(string command)
        {
            if (Phone.TryGetValue(command.Trim(), out var phone))
            {
                phone();
                return;
            }
            OnUi(() =>
            {
                if (_app != null)
                {
                    ShowPages();
                }
                Draw();
                Do(command.Trim());
                return true;
            });
            Changed();
        }

        /// <summary>Renders until the screen shows the text (the app works asynchronously); returns the screen.</summary>
        public static string WaitFor(string text, int timeoutMs = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var screen = Render();
                if (screen.Contains(text))
                {
                    return screen;
                }
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException($"\"{text}\" not shown on:\n{screen}");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Does what a phone's renderer does as pages come and go: the pages now on the screen
        /// appear, those no longer on it disappear (popups do their own).
        /// </summary>
        static void ShowPages()
        {
            Interlocked.Exchange(ref _syncPending, 0);
            var shown = new List<Page>();
            void Collect(Page page)
            {
                if (page == null)
                {
                    return;
                }
                shown.Add(page);
                if (page is FlyoutPage flyout)
                {
                    Collect(flyout.IsPresented ? flyout.Flyout : null);
                    Collect(flyout.Detail);
                }
                Collect((page as IPageContainer<Page>)?.CurrentPage);
            }
            var main = _app?.MainPage;
            Collect(main?.Navigation.ModalStack.Count > 0 ? main.Navigation.ModalStack.Last() : main);
            var gone = _shownPages.Except(shown).Reverse().ToList();
            var come = shown.Except(_shownPages).ToList();
            _shownPages = shown;
            foreach (var page in gone)
            {
                ((IPageController)page).SendDisappearing();
            }
            foreach (var page in come)
            {
                // A page with a renderer is "platform enabled": its alerts and action sheets are sent
                // to the platform (here the dialogs below) instead of waiting for one.
                _platformEnabled.SetValue(page, true);
                ((IPageController)page).SendAppearing();
            }
        }

        static void Print()
        {
            if (_app == null)
            {
                return;
            }
            ShowPages();
            var text = Draw();
            if (text != _shown)
            {
                _shown = text;
                Write(Environment.NewLine + text.TrimEnd());
            }
        }

        static void Write(string text)
        {
            lock (_output)
            {
                _output.WriteLine(text);
                _output.Flush();
            }
        }

        static T OnUi<T>(Func<T> work)
        {
            if (!Device.IsInvokeRequired)
            {
                return work();
            }
            var done = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        static void Do(string command)
        {
            var parts = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0] : "";
            if (verb == "back" && parts.Length == 1)
            {
                Back();
                return;
            }
            if (verb == "up" && parts.Length == 1)
            {
                Up();
                return;
            }
            if ((verb != "tap" || parts.Length != 2) && (verb != "type" || parts.Length < 2))
            {
                throw new ArgumentException("commands: tap N | type N TEXT | back | up | leave | return | notification | quit");
            }
            if (!int.TryParse(parts[1], out var n) || n < 1 || n > _items.Count)
            {
                throw new ArgumentException($"no element {parts[1]} (1..{_items.Count})");
            }
            var item = _items[n - 1];
            if (verb == "tap")
            {
                (item.Tap ?? throw new ArgumentException($"{n} takes no tap"))();
            }
            else
            {
                (item.Type ?? throw new ArgumentException($"{n} takes no text"))(parts.Length > 2 ? parts[2] : "");
            }
        }

        static void Back()
        {
            var dialog = OpenDialogs().LastOrDefault(d => d.Blocking);
            if (dialog != null)
            {
                if (dialog.Back == null)
                {
                    throw new InvalidOperationException("the dialog waits for an answer");
                }
                Close(dialog);
                dialog.Back();
                return;
            }
            var popups = Popups?.Invoke();
            if (popups?.Count > 0)
            {
                PopPopup();
                return;
            }
            var main = Application.Current?.MainPage;
            var modals = main?.Navigation.ModalStack;
            if (modals?.Count > 0)
            {
                if (!modals.Last().SendBackButtonPressed())
                {
                    main.Navigation.PopModalAsync();
                }
            }
            else if (main?.SendBackButtonPressed() != true)
            {
                Notice("back: nothing left to go back to (the app would close)");
            }
        }

        /// <summary>
        /// `up`: the navigation bar's back arrow, where the bar shows one; as on a phone, it pops the
        /// page without asking the page (a page may swallow the hardware back, not the arrow).
        /// </summary>
        static void Up()
        {
            if (OpenDialogs().Any(d => d.Blocking) || Popups?.Invoke()?.Count > 0)
            {
                throw new InvalidOperationException("up: the navigation bar is covered");
            }
            var page = Application.Current?.MainPage;
            page = page?.Navigation.ModalStack.Count > 0 ? page.Navigation.ModalStack.Last() : page;
            NavigationPage bar = null;
            for (; page != null; page = page is FlyoutPage flyout ? flyout.Detail : (page as IPageContainer<Page>)?.CurrentPage)
            {
                if (page is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1)
                {
                    bar = nav;
                }
            }
            if (bar == null || !NavigationPage.GetHasNavigationBar(bar.CurrentPage) || !NavigationPage.GetHasBackButton(bar.CurrentPage))
            {
                throw new ArgumentException("up: the navigation bar shows no back arrow here");
            }
            bar.PopAsync();
        }

        /// <summary>A tap on a picker opens its choices as a dialog.</summary>
        static void Choose(Picker picker)
        {
            var dialog = new Dialog { Title = picker.Title ?? "Choose", Back = () => { } };
            for (int i = 0; i < picker.Items.Count; i++)
            {
                var index = i;
                dialog.Button(picker.Items[i], () => picker.SelectedIndex = index);
            }
            Show(dialog);
        }

        /// <summary>`type N` on a picker takes the choice's text or its number (from 1).</summary>
        static void Pick(Picker picker, string choice)
        {
            var index = picker.Items.IndexOf(choice);
            if (index < 0 && int.TryParse(choice, out var number) && number >= 1 && number <= picker.Items.Count)
            {
                index = number - 1;
            }
            if (index < 0)
            {
                throw new ArgumentException($"no choice {choice}: {string.Join(", ", picker.Items)}");
            }
            picker.SelectedIndex = index;
        }

        // SkiaSharp canvases (SKCanvasView and what derives from it) come from another stand-in that
        // this one doesn't reference: they are found by type name, and a tap goes through their
        // public Tap() (a press and a release in the middle).
        static bool IsCanvas(Element e)
        {
            for (var t = e.GetType(); t != null; t = t.BaseType)
            {
                if (t.Name == "SKCanvasView")
                {
                    return true;
                }
            }
            return false;
        }

        static string CanvasText(Element e)
        {
            return e.GetType().GetProperty("Text")?.GetValue(e) as string;
        }

        static Action Touch(Element e)
        {
            var tap = e.GetType().GetMethod("Tap", Type.EmptyTypes);
            return tap == null ? null : (Action)(() => tap.Invoke(e, null));
        }
    }
}
