// Stand-in for CarouselView.FormsPlugin's CarouselViewControl (package CarouselView.FormsPlugin):
// shows the item at Position through ItemTemplate; two buttons move to the previous and the next
// item, as a swipe would.
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public enum CarouselViewOrientation
    {
        Horizontal,
        Vertical
    }

    public class CarouselViewControl : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl),
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).OnItemsSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((CarouselViewControl)b).Render());

        readonly ContentView current = new ContentView();
        readonly Button previous = new Button();
        readonly Button next = new Button();
        readonly StackLayout buttons;
        CarouselViewOrientation orientation;
        DataTemplate itemTemplate;

        public CarouselViewControl()
        {
            previous.Clicked += (s, e) => Position--;
            next.Clicked += (s, e) => Position++;
            buttons = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { previous, next } };
            Content = new StackLayout { Children = { current, buttons } };
            Orientation = CarouselViewOrientation.Horizontal;
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int Position
        {
            get => (int)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        /// <summary>
        /// ItemTemplate is a plain property in this stub, so a binding or style can't set it,
        /// unlike the plugin's bindable ItemTemplate.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get => itemTemplate;
            set
            {
                itemTemplate = value;
                Render();
            }
        }

        /// <summary>
        /// Orientation here only swaps the arrow labels, and the layout stays stacked the same way,
        /// unlike the plugin, where it sets the direction the items scroll in.
        /// </summary>
        public CarouselViewOrientation Orientation
        {
            get => orientation;
            set
            {
                orientation = value;
                previous.Text = value == CarouselViewOrientation.Horizontal ? "<" : "^";
                next.Text = value == CarouselViewOrientation.Horizontal ? ">" : "v";
            }
        }

        void OnItemsSourceChanged(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null)
                oldSource.CollectionChanged -= ItemsSourceCollectionChanged;
            if (newSource != null)
                newSource.CollectionChanged += ItemsSourceCollectionChanged;
            Render();
        }

        void ItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Render();

        void Render()
        {
            var items = ItemsSource?.Cast<object>().ToList();
            if (items == null || items.Count == 0)
            {
                current.Content = null;
                buttons.IsVisible = false;
                return;
            }
            if (Position < 0 || Position >= items.Count)
            {
                Position = Position < 0 ? 0 : items.Count - 1;
                return;
            }
            var content = ItemTemplate?.CreateContent();
            var view = (content as ViewCell)?.View ?? content as View ?? new Label { Text = items[Position]?.ToString() };
            view.BindingContext = items[Position];
            current.Content = view;
            previous.IsEnabled = Position > 0;
            next.IsEnabled = Position < items.Count - 1;
            buttons.IsVisible = items.Count > 1;
        }
    }
}
