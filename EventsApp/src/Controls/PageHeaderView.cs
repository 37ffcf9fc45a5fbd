/*
 * Shows one image scaled with AspectFill, so it covers the full width and crops whatever
 * overflows.
 */
using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Header picture across the top of a page, filling the width.
    /// </summary>
    public class PageHeaderView : ContentView
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(PageHeaderView), null);

        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        public PageHeaderView()
        {
            var image = new Image { Aspect = Aspect.AspectFill, HorizontalOptions = LayoutOptions.Fill };
            // The binding's source is this view itself, so the inner image ignores the
            // BindingContext.
            image.SetBinding(Image.SourceProperty, new Binding(nameof(Source), source: this));
            Content = image;
        }
    }
}
