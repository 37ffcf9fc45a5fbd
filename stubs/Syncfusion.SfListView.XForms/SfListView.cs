// Stand-in for Syncfusion's SfListView (package Syncfusion.Xamarin.SfListView): one row a
// item, made from ItemTemplate (SelectedItemTemplate for the selected item); a tap on a row
// selects its item and raises ItemTapped.
using System;
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public enum AutoFitMode
    {
        None,
        Height
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object itemData)
        {
            ItemData = itemData;
        }

        public object ItemData { get; }
    }

    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView),
            propertyChanged: (b, o, n) => ((SfListView)b).OnItemsSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfListView),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfListView)b).Render());

        readonly StackLayout rows = new StackLayout();
        DataTemplate itemTemplate;
        DataTemplate selectedItemTemplate;

        public SfListView()
        {
            Content = new ScrollView { Content = rows };
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public StackOrientation Orientation
        {
            get => rows.Orientation;
            set
            {
                rows.Orientation = value;
                ((ScrollView)Content).Orientation = value == StackOrientation.Horizontal ? ScrollOrientation.Horizontal : ScrollOrientation.Vertical;
            }
        }

        /// <summary>
        /// Only stored: nothing here reads it, so each row keeps its view's own size, whereas in
        /// Syncfusion's SfListView, Height makes each item's height fit its content.
        /// </summary>
        public AutoFitMode AutoFitMode { get; set; }

        public DataTemplate ItemTemplate
        {
            get => itemTemplate;
            set
            {
                itemTemplate = value;
                Render();
            }
        }

        public DataTemplate SelectedItemTemplate
        {
            get => selectedItemTemplate;
            set
            {
                selectedItemTemplate = value;
                Render();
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

        /// <summary>A tap on an item's row (the text screen draws the rows and taps through this).</summary>
        public void SendItemTapped(object item)
        {
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(item));
        }

        void ItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Render();

        void Render()
        {
            // Every change to the source, the selection or a template rebuilds all rows from
            // scratch, with no recycling, unlike Syncfusion's SfListView, which reuses row views
            // as the list scrolls.
            rows.Children.Clear();
            if (ItemsSource == null)
                return;
            foreach (var item in ItemsSource)
            {
                var template = Equals(item, SelectedItem) && SelectedItemTemplate != null ? SelectedItemTemplate : ItemTemplate;
                var content = template?.CreateContent();
                var row = (content as ViewCell)?.View ?? content as View ?? new Label { Text = item?.ToString() };
                row.BindingContext = item;
                row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SendItemTapped(item)) });
                rows.Children.Add(row);
            }
        }
    }
}

// Namespace the app imports without using a type from it.
namespace Syncfusion.SfListView.XForms
{
    internal static class NamespaceMarker { }
}
