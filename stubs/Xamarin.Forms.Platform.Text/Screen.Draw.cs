// Stand-in for the phone's screen: draws the current page as numbered text lines (README,
// "Stand-ins"). Runs on the UI thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Xamarin.Forms.Platform.Text
{
    public static partial class Screen
    {
        class Item
        {
            public Action Tap;
            public Action<string> Type;
        }

        static readonly List<Dialog> _dialogs = new List<Dialog>();
        static readonly ConditionalWeakTable<object, object> _watched = new ConditionalWeakTable<object, object>();
        static readonly ConditionalWeakTable<Element, Dictionary<object, View>> _rows = new ConditionalWeakTable<Element, Dictionary<object, View>>();
        static readonly ConditionalWeakTable<ListView, Dictionary<object, Cell>> _cells = new ConditionalWeakTable<ListView, Dictionary<object, Cell>>();
        static readonly ConditionalWeakTable<Cell, object> _shownCells = new ConditionalWeakTable<Cell, object>();
        static List<Item> _items = new List<Item>();
        static StringBuilder _text;
        static bool _live;
        static bool _drawing;

        /// <summary>The popup stack (set by the popup stand-in): pages shown over the page, bottom first.</summary>
        public static Func<IReadOnlyList<Page>> Popups { get; set; }

        /// <summary>Closes the top popup (set by the popup stand-in); `back` uses it.</summary>
        public static Action PopPopup { get; set; }

        /// <summary>Shows a dialog over the page until <see cref="Close"/>.</summary>
        public static void Show(Dialog dialog)
        {
            lock (_dialogs)
            {
                _dialogs.Add(dialog);
            }
            Changed();
        }

        public static void Close(Dialog dialog)
        {
            lock (_dialogs)
            {
                _dialogs.Remove(dialog);
            }
            Changed();
        }

        static Dialog[] OpenDialogs()
        {
            lock (_dialogs)
            {
                return _dialogs.ToArray();
            }
        }

        static string Draw()
        {
            _drawing = true;
            try
            {
                _text = new StringBuilder();
                _items = new List<Item>();
                var dialogs = OpenDialogs();
                var popups = Popups?.Invoke() ?? new Page[0];
                var page = Application.Current?.MainPage;
                if (page != null && page.Navigation.ModalStack.Count > 0)
                {
                    page = page.Navigation.ModalStack.Last();
                }
                _live = popups.Count == 0 && !dialogs.Any(d => d.Blocking);
                if (page == null)
                {
                    _text.AppendLine("(no page)");
                }
                else
                {
                    DrawPage(page);
                }
                for (int i = 0; i < popups.Count; i++)
                {
                    _live = i == popups.Count - 1 && !dialogs.Any(d => d.Blocking);
                    _text.AppendLine("-- popup --");
                    DrawPage(popups[i]);
                }
                foreach (var dialog in dialogs)
                {
                    _live = true;
                    _text.AppendLine($"-- {dialog.Title} --");
                    if (!string.IsNullOrEmpty(dialog.Message))
                    {
                        _text.AppendLine(dialog.Message);
                    }
                    if (dialog.Input != null)
                    {
                        Add("", $"[input] {dialog.Value}", null, dialog.Input);
                    }
                    foreach (var button in dialog.Buttons)
                    {
                        var action = button.Value;
                        Add("", $"[{button.Key}]", () =>
                        {
                            Close(dialog);
                            action?.Invoke();
                        });
                    }
                }
                return _text.ToString();
            }
            finally
            {
                _drawing = false;
            }
        }

        static void Add(string indent, string text, Action tap = null, Action<string> type = null)
        {
            if (_live)
            {
                _items.Add(new Item { Tap = tap, Type = type });
                _text.AppendLine($"{indent}{_items.Count,3}. {text}");
            }
            else
            {
                _text.AppendLine($"{indent}   - {text}");
            }
        }

        /// <summary>Follows the changes of what is drawn; true the first time.</summary>
        static bool Watch(object o)
        {
            if (o == null || _watched.TryGetValue(o, out _))
            {
                return false;
            }
            _watched.Add(o, null);
            if (o is INotifyPropertyChanged p)
            {
                p.PropertyChanged += (s, e) => Changed();
            }
            if (o is INotifyCollectionChanged c)
            {
                c.CollectionChanged += (s, e) => Changed();
            }
            return true;
        }

        static void DrawPage(Page page)
        {
            if (page == null)
            {
                return;
            }
            Watch(page);
            if (page is NavigationPage nav)
            {
                DrawPage(nav.CurrentPage);
                return;
            }
            if (!(page is MultiPage<Page>) || !string.IsNullOrEmpty(page.Title))
            {
                _text.AppendLine($"== {page.Title} ==");
            }
            foreach (var tool in page.ToolbarItems.Where(t => t.IsEnabled))
            {
                Add("", $"[toolbar] {tool.Text ?? Icon(tool.IconImageSource)}", () => ((IMenuItemController)tool).Activate());
            }
            switch (page)
            {
                case TabbedPage tabs:
                    foreach (var tab in tabs.Children)
                    {
                        Add("", $"[tab{(tab == tabs.CurrentPage ? "*" : "")}] {tab.Title ?? Icon(tab.IconImageSource)}", () => tabs.CurrentPage = tab);
                    }
                    DrawPage(tabs.CurrentPage);
                    break;
                case FlyoutPage flyout:
                    Add("", $"[menu {(flyout.IsPresented ? "open" : "closed")}]", () => flyout.IsPresented = !flyout.IsPresented);
                    if (flyout.IsPresented)
                    {
                        DrawPage(flyout.Flyout);
                    }
                    DrawPage(flyout.Detail);
                    break;
                case ContentPage content:
                    DrawView(content.Content, "", false);
                    break;
            }
        }

        /// <summary>An icon shows as its name (the drawn text), where it has one.</summary>
        static string Icon(ImageSource icon) => icon == null ? null : AutomationProperties.GetName(icon);

        static void DrawView(Element e, string indent, bool inRow)
        {
            if (e == null || (e is VisualElement v && !v.IsVisible))
            {
                return;
            }
            var seen = !Watch(e);
            var view = e as View;
            var enabled = view?.IsEnabled != false;
            if (view != null && view.Width < 0 && e.GetType().Name == "HorizontalCollectionView")
            {
                // The carousel makes its item views for its size, as the phone's renderer gave it one.
                view.Layout(new Rectangle(0, 0, 360, view.HeightRequest > 0 ? view.HeightRequest : 120));
            }
            var tap = view?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null && !(e is Button))
            {
                Add(indent, "[tap] " + Flatten(e), enabled ? () => tap.SendTapped(view) : (Action)null);
                indent += "  ";
                inRow = true;
            }
            switch (e)
            {
                case Label label:
                    if (!inRow)
                    {
                        Add(indent, Text(label));
                    }
                    return;
                case Button button:
                    Add(indent, $"[button] {button.Text}", enabled ? button.SendClicked : (Action)null);
                    return;
                case SearchBar search:
                    // Typing here also presses search at once; on a phone, a SearchBar raises
                    // SearchButtonPressed only when its search key is pressed, not when its text
                    // is set.
                    Add(indent, $"[search] {search.Text} <{search.Placeholder}>", null, enabled ? t =>
                    {
                        search.Text = t;
                        search.OnSearchButtonPressed();
                    } : (Action<string>)null);
                    return;
                case Entry entry:
                    var shown = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    // One typed command sets the whole Text and then raises Completed, as if the
                    // person typed it all and pressed return; on a phone, an Entry's Text changes
                    // with each keystroke and Completed is raised only when the return key is
                    // pressed.
                    Add(indent, $"[entry] {shown} <{entry.Placeholder}>", null, enabled ? t =>
                    {
                        entry.Text = t;
                        entry.SendCompleted();
                    } : (Action<string>)null);
                    return;
                case Editor editor:
                    Add(indent, $"[editor] {editor.Text} <{editor.Placeholder}>", null, enabled ? t =>
                    {
                        editor.Text = t;
                        editor.SendCompleted();
                    } : (Action<string>)null);
                    return;
                case Switch toggle:
                    Add(indent, $"[switch {(toggle.IsToggled ? "on" : "off")}]", enabled ? () => toggle.IsToggled = !toggle.IsToggled : (Action)null);
                    return;
                case CheckBox check:
                    Add(indent, $"[{(check.IsChecked ? "x" : " ")}]", enabled ? () => check.IsChecked = !check.IsChecked : (Action)null);
                    return;
                case Picker picker:
                    Add(indent, $"[picker] {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")} <{picker.Title}>",
                        enabled ? () => Choose(picker) : (Action)null, enabled ? t => Pick(picker, t) : (Action<string>)null);
                    return;
                case DatePicker date:
                    // The date is typed as text and read with DateTime.Parse; on a phone, a
                    // DatePicker's date is chosen in the platform's date dialog rather than typed.
                    Add(indent, $"[date] {date.Date:yyyy-MM-dd}", null, enabled ? t => date.Date = DateTime.Parse(t) : (Action<string>)null);
                    return;
                case TimePicker time:
                    Add(indent, $"[time] {time.Time:hh\\:mm}", null, enabled ? t => time.Time = TimeSpan.Parse(t) : (Action<string>)null);
                    return;
                case WebView web:
                    if (!seen)
                    {
                        WebViews.Attach(web);
                    }
                    var url = (web.Source as UrlWebViewSource)?.Url ?? (web.Source as HtmlWebViewSource)?.BaseUrl;
                    // `type N name=value&...` sends the page's form with those fields (as a GET of the page).
                    Add(indent, $"[web] {url}", null, enabled && url != null ? t => _ = WebViews.NavigateAsync(web, url + (url.Contains('?') ? "&" : "?") + t) : (Action<string>)null);
                    return;
                case ListView list:
                    DrawList(list, indent);
                    return;
                case ItemsView items:
                    if (items is StructuredItemsView structured && structured.Header is View header)
                    {
                        DrawView(header, indent, inRow);
                    }
                    DrawRows(items, items.ItemsSource, items.ItemTemplate, indent, RowTap(items));
                    return;
            }
            if (IsCanvas(e))
            {
                var touch = Touch(e);
                Add(indent, $"[canvas] {CanvasText(e) ?? e.GetType().Name}", enabled ? touch : null);
                return;
            }
            var type = e.GetType();
            if (type.GetProperty("ItemsSource")?.GetValue(e) is IEnumerable source)
            {
                // A list control of another package stand-in (it may take the tap through SendItemTapped).
                var sendTapped = type.GetMethod("SendItemTapped", new[] { typeof(object) });
                DrawRows(e, source, type.GetProperty("ItemTemplate")?.GetValue(e) as DataTemplate, indent,
                    sendTapped == null ? null : (Func<object, Action>)(item => () => sendTapped.Invoke(e, new[] { item })));
                return;
            }
            foreach (var child in Children(e))
            {
                DrawView(child, indent, inRow);
            }
        }

        /// <summary>What an element holds, in visual order (a grid's by row, then column).</summary>
        static List<Element> Children(Element e)
        {
            IEnumerable<Element> children = e is ViewCell cell ? new Element[] { cell.View }
                : e is Layout layout ? ((ILayoutController)layout).Children
                : ((IElementController)e).LogicalChildren;
            if (e is Grid)
            {
                children = children.OrderBy(c => Grid.GetRow((BindableObject)c)).ThenBy(c => Grid.GetColumn((BindableObject)c));
            }
            return children.ToList();
        }

        static string Text(Label label)
        {
            return label.FormattedText != null
                ? string.Concat(label.FormattedText.Spans.Select(s => s.Text))
                : label.Text;
        }

        /// <summary>The texts of an element and what it holds, in one line.</summary>
        static string Flatten(Element e)
        {
            var texts = new List<string>();
            void Collect(Element x)
            {
                if (x == null || (x is VisualElement v && !v.IsVisible))
                {
                    return;
                }
                Watch(x);
                var text = x is Label l ? Text(l)
                    : x is Button b ? b.Text
                    : x is InputView i ? (i as Entry)?.IsPassword == true ? "***" : i.GetType().GetProperty("Text")?.GetValue(i) as string
                    : x is TextCell c ? string.Join(" | ", new[] { c.Text, c.Detail }.Where(s => !string.IsNullOrEmpty(s)))
                    : IsCanvas(x) ? CanvasText(x)
                    : null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    texts.Add(text.Trim());
                }
                foreach (var child in Children(x))
                {
                    Collect(child);
                }
            }
            Collect(e);
            return texts.Count > 0 ? string.Join(" | ", texts) : $"({e.GetType().Name})";
        }

        static void DrawList(ListView list, string indent)
        {
            if (list.Header is View header)
            {
                DrawView(header, indent, false);
            }
            var templated = list.TemplatedItems;
            Watch(list.ItemsSource);
            for (int i = 0; i < templated.Count; i++)
            {
                var cell = templated[i];
                // A list that recycles its cells makes a new one on each ask; a phone keeps the one on
                // screen. The carousel cell fills its carousel later, so the first one made is kept.
                if (cell.GetType().Name == "MultiButtonCellView" && cell.BindingContext != null)
                {
                    var kept = _cells.GetOrCreateValue(list);
                    if (!kept.TryAdd(cell.BindingContext, cell))
                    {
                        cell = kept[cell.BindingContext];
                    }
                }
                var index = i;
                Watch(cell);
                if (!_shownCells.TryGetValue(cell, out _))
                {
                    // A list shows its cells as they come on screen: they appear once.
                    _shownCells.Add(cell, null);
                    cell.SendAppearing();
                }
                Add(indent, "[row] " + Flatten(cell), cell.IsEnabled && list.IsEnabled ? () => list.NotifyRowTapped(index, cell) : (Action)null);
                if (cell is ViewCell viewCell)
                {
                    DrawView(viewCell.View, indent + "  ", true);
                }
            }
        }

        static Func<object, Action> RowTap(ItemsView items)
        {
            if (!(items is SelectableItemsView selectable) || selectable.SelectionMode == SelectionMode.None || !items.IsEnabled)
            {
                return null;
            }
            return item => () =>
            {
                if (selectable.SelectionMode == SelectionMode.Single)
                {
                    selectable.SelectedItem = item;
                }
                else if (!selectable.SelectedItems.Remove(item))
                {
                    selectable.SelectedItems.Add(item);
                }
            };
        }

        /// <summary>Rows of a list that builds them from a template (CollectionView and the like).</summary>
        static void DrawRows(Element owner, IEnumerable source, DataTemplate template, string indent, Func<object, Action> tap)
        {
            if (source == null)
            {
                return;
            }
            Watch(source);
            var built = _rows.GetOrCreateValue(owner);
            foreach (var item in source)
            {
                if (item == null)
                {
                    continue;
                }
                if (!built.TryGetValue(item, out var view))
                {
                    var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, owner) : template;
                    var content = chosen?.CreateContent();
                    view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item.ToString() };
                    view.BindingContext = item;
                    view.Parent = owner;
                    built[item] = view;
                }
                Add(indent, "[row] " + Flatten(view), tap?.Invoke(item));
                DrawView(view, indent + "  ", true);
            }
        }
    }
}
