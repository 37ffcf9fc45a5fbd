// Stand-in for Syncfusion's SfRadialMenu (package Syncfusion.Xamarin.SfRadialMenu): shows its
// centre button; a tap on it opens the menu (raising Opening) and lays out the items' views in
// segment order, a second tap closes it.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfRadialMenu.XForms
{
    public enum SfRadialMenuLayoutType
    {
        Default,
        Custom
    }

    public class OpeningEventArgs : EventArgs
    {
    }

    public class SfRadialMenuItem : BindableObject
    {
        public int SegmentIndex { get; set; }

        public double IconFontSize { get; set; }

        public double ItemHeight { get; set; }

        public double ItemWidth { get; set; }

        public View View { get; set; }
    }

    public class SfRadialMenu : ContentView
    {
        readonly ContentView centre = new ContentView();
        /// <summary>
        /// Opened items stack in a column under the centre button instead of around it, as
        /// Syncfusion's SfRadialMenu lays them out, so the rim, rotation, drag and animation
        /// settings below are only stored and change nothing.
        /// </summary>
        readonly StackLayout itemsPanel = new StackLayout { IsVisible = false };
        View centerButtonView;
        Point point;

        public SfRadialMenu()
        {
            centre.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { if (IsOpen) Close(); else Open(); }) });
            Content = new StackLayout { Children = { centre, itemsPanel } };
        }

        public event EventHandler<OpeningEventArgs> Opening;

        public SfRadialMenuLayoutType LayoutType { get; set; }

        public int VisibleSegmentsCount { get; set; } = 8;

        public double CenterButtonRadius { get; set; } = 32;

        public Color RimColor { get; set; }

        public double CenterButtonFontSize { get; set; }

        public bool EnableCenterButtonAnimation { get; set; } = true;

        public double RimRadius { get; set; }

        public Color SelectionColor { get; set; }

        public Color CenterButtonTextColor { get; set; }

        public Color CenterButtonBackgroundColor { get; set; }

        public Color CenterButtonBorderColor { get; set; }

        public bool IsDragEnabled { get; set; } = true;

        public bool EnableRotation { get; set; } = true;

        public double SeparatorThickness { get; set; }

        public ObservableCollection<SfRadialMenuItem> Items { get; } = new ObservableCollection<SfRadialMenuItem>();

        public View CenterButtonView
        {
            get => centerButtonView;
            set => centre.Content = centerButtonView = value;
        }

        /// <summary>Where the centre sits, as an offset from the middle of the menu's area.</summary>
        public Point Point
        {
            get => point;
            set
            {
                point = value;
                TranslationX = value.X;
                TranslationY = value.Y;
            }
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            Opening?.Invoke(this, new OpeningEventArgs());
            itemsPanel.Children.Clear();
            foreach (var item in Items.Where(i => i.SegmentIndex < VisibleSegmentsCount && i.View != null).OrderBy(i => i.SegmentIndex))
            {
                item.View.WidthRequest = item.ItemWidth > 0 ? item.ItemWidth : item.View.WidthRequest;
                item.View.HeightRequest = item.ItemHeight > 0 ? item.ItemHeight : item.View.HeightRequest;
                itemsPanel.Children.Add(item.View);
            }
            itemsPanel.IsVisible = IsOpen = true;
        }

        public void Close()
        {
            itemsPanel.IsVisible = IsOpen = false;
            itemsPanel.Children.Clear();
        }
    }
}
