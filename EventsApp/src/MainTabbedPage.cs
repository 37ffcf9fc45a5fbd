/*
 * Tabbed page with bindable tab colours that default to light gray and light blue and bind
 * two-way. Setting them also sets the unselected and selected tab colours. It also has an event
 * that other code raises after adding children.
 */
using System;
using EventsApp.Core;
using Nostromo;
using Nostromo.Interfaces;
using Xamarin.Forms;

namespace EventsApp
{
    public class MainTabbedPage : TabbedPage
    {
        public static readonly BindableProperty BarItemColorProperty = BindableProperty.Create(nameof(BarItemColor),
            typeof(Color), typeof(MainTabbedPage), Color.LightGray, BindingMode.TwoWay);

        public static readonly BindableProperty BarSelectedItemColorProperty = BindableProperty.Create(
            nameof(BarSelectedItemColor), typeof(Color), typeof(MainTabbedPage), Color.LightBlue,
            BindingMode.TwoWay);

        public Color BarItemColor
        {
            get => (Color)GetValue(BarItemColorProperty);
            // Only assignments through this setter update UnselectedTabColor. A value set on the
            // bindable property directly, as bindings do, leaves it unchanged.
            set
            {
                SetValue(BarItemColorProperty, value);
                UnselectedTabColor = value;
            }
        }
        public Color BarSelectedItemColor
        {
            get => (Color)GetValue(BarSelectedItemColorProperty);
            set
            {
                SetValue(BarSelectedItemColorProperty, value);
                SelectedTabColor = value;
            }
        }

        public event EventHandler OnChildrenAdded;

        internal void RaiseChildrenAddedEvent()
        {
            // The null-conditional call means raising the event with no subscribers does nothing.
            OnChildrenAdded?.Invoke(this, new EventArgs());
        }
    }
}
