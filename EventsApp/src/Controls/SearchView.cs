/*
 * Wraps a SearchBar and passes its text and placeholder through this view's own bindable
 * properties. Outside code binds to SearchView, not to the inner bar.
 */
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Search box: what is typed goes to SearchText (two-way), Placeholder shows while empty.
    /// </summary>
    public class SearchView : ContentView
    {
        public static readonly BindableProperty SearchTextProperty = BindableProperty.Create(nameof(SearchText), typeof(string), typeof(SearchView), null, BindingMode.TwoWay);
        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(SearchView), null);

        public string SearchText { get => (string)GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }

        public SearchView()
        {
            var bar = new SearchBar();
            // The binding is two-way both here and on SearchTextProperty. Typing flows out to
            // whatever binds SearchText, and a value set from outside shows up in the bar.
            bar.SetBinding(SearchBar.TextProperty, new Binding(nameof(SearchText), BindingMode.TwoWay, source: this));
            bar.SetBinding(SearchBar.PlaceholderProperty, new Binding(nameof(Placeholder), source: this));
            Content = bar;
        }
    }
}
