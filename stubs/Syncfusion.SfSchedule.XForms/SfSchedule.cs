// Stand-in for Syncfusion's SfSchedule day view (package Syncfusion.Xamarin.SfSchedule): lays out
// the shown day from StartHour to EndHour in TimeInterval-minute slots; a slot holding an
// appointment shows the appointment's view (OnAppointmentLoadedEvent may supply it), a free slot
// shows its time, and a tap on either raises CellTapped with the appointment and the slot's time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfSchedule.XForms
{
    public class CellTappedEventArgs : EventArgs
    {
        public object Appointment { get; set; }

        public DateTime Datetime { get; set; }
    }

    public class AppointmentLoadedEventArgs : EventArgs
    {
        public object appointment { get; set; }

        public View view { get; set; }
    }

    /// <summary>Names of the data source items' properties that hold start, end and subject.</summary>
    public class ScheduleAppointmentMapping
    {
        public string StartTimeMapping { get; set; } = "StartTime";

        public string EndTimeMapping { get; set; } = "EndTime";

        public string SubjectMapping { get; set; } = "Subject";
    }

    public class DayLabelSettings
    {
        public string TimeFormat { get; set; } = "HH:mm";

        /// <summary>
        /// Only stored: time labels keep the default size.
        /// </summary>
        public double TimeLabelSize { get; set; }
    }

    public class DayViewSettings : BindableObject
    {
        public static readonly BindableProperty StartHourProperty = BindableProperty.Create(nameof(StartHour), typeof(double), typeof(DayViewSettings), 0d);
        public static readonly BindableProperty EndHourProperty = BindableProperty.Create(nameof(EndHour), typeof(double), typeof(DayViewSettings), 24d);

        public double StartHour
        {
            get => (double)GetValue(StartHourProperty);
            set => SetValue(StartHourProperty, value);
        }

        public double EndHour
        {
            get => (double)GetValue(EndHourProperty);
            set => SetValue(EndHourProperty, value);
        }

        /// <summary>
        /// Only stored: working hours are not set apart in the slots, whereas Syncfusion's day view
        /// colours the slots outside them differently.
        /// </summary>
        public double WorkStartHour { get; set; }

        public double WorkEndHour { get; set; }

        public DayLabelSettings DayLabelSettings { get; set; } = new DayLabelSettings();
    }

    public class SfSchedule : ContentView
    {
        public static readonly BindableProperty DataSourceProperty = BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfSchedule),
            propertyChanged: (b, o, n) => ((SfSchedule)b).OnDataSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));

        readonly StackLayout slots = new StackLayout { Spacing = 1 };
        DayViewSettings dayViewSettings;
        DateTime moveToDate = DateTime.Today;

        public SfSchedule()
        {
            Content = new ScrollView { Content = slots };
            DayViewSettings = new DayViewSettings();
        }

        public event EventHandler<CellTappedEventArgs> CellTapped;

        public event EventHandler<AppointmentLoadedEventArgs> OnAppointmentLoadedEvent;

        public IEnumerable DataSource
        {
            get => (IEnumerable)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public double TimeInterval { get; set; } = 60;

        public double HeaderHeight { get; set; } = 50;

        public double ViewHeaderHeight { get; set; } = 50;

        /// <summary>
        /// Only stored: there is no swipe to another day here, and the shown day changes only
        /// through MoveToDate.
        /// </summary>
        public bool EnableNavigation { get; set; } = true;

        public ScheduleAppointmentMapping AppointmentMapping { get; set; } = new ScheduleAppointmentMapping();

        public DayViewSettings DayViewSettings
        {
            get => dayViewSettings;
            set
            {
                if (dayViewSettings != null)
                    dayViewSettings.PropertyChanged -= DayViewSettingsChanged;
                dayViewSettings = value;
                SetInheritedBindingContext(value, BindingContext);
                value.PropertyChanged += DayViewSettingsChanged;
                Render();
            }
        }

        /// <summary>The day shown.</summary>
        public DateTime MoveToDate
        {
            get => moveToDate;
            set
            {
                moveToDate = value;
                Render();
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            SetInheritedBindingContext(dayViewSettings, BindingContext);
        }

        void DayViewSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => Render();

        void OnDataSourceChanged(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null)
                oldSource.CollectionChanged -= DataSourceCollectionChanged;
            if (newSource != null)
                newSource.CollectionChanged += DataSourceCollectionChanged;
            Render();
        }

        void DataSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Render();

        object Read(object item, string property) => item.GetType().GetProperty(property)?.GetValue(item);

        void Render()
        {
            slots.Children.Clear();
            if (dayViewSettings == null || TimeInterval <= 0)
                return;

            var day = moveToDate.Date;
            if (HeaderHeight > 0)
                slots.Children.Add(new Label { Text = day.ToLongDateString(), HeightRequest = HeaderHeight });

            var appointments = (DataSource?.Cast<object>() ?? Enumerable.Empty<object>())
                .Select(a => (item: a, start: (DateTime)Read(a, AppointmentMapping.StartTimeMapping), end: (DateTime)Read(a, AppointmentMapping.EndTimeMapping)))
                .Where(a => a.start < day.AddDays(1) && a.end > day)
                .ToList();
            var shown = new HashSet<object>();
            var format = dayViewSettings.DayLabelSettings?.TimeFormat ?? "HH:mm";
            var end = day.AddHours(dayViewSettings.EndHour);

            for (var slot = day.AddHours(dayViewSettings.StartHour); slot < end; slot = slot.AddMinutes(TimeInterval))
            {
                var slotEnd = slot.AddMinutes(TimeInterval);
                var here = appointments.Where(a => a.start < slotEnd && a.end > slot).ToList();
                // An appointment gets one row, in the first slot it overlaps. Later slots it
                // overlaps get no row at all, neither a free time nor the appointment, whereas
                // Syncfusion's day view draws it as one block across all those slots.
                foreach (var a in here.Where(a => shown.Add(a.item)))
                {
                    var args = new AppointmentLoadedEventArgs { appointment = a.item };
                    OnAppointmentLoadedEvent?.Invoke(this, args);
                    var view = args.view ?? new Label { Text = Convert.ToString(Read(a.item, AppointmentMapping.SubjectMapping)) };
                    slots.Children.Add(Row($"{a.start.ToString(format)}-{a.end.ToString(format)}", view, a.item, slot));
                }
                if (here.Count == 0)
                    slots.Children.Add(Row(slot.ToString(format), null, null, slot));
            }
        }

        View Row(string time, View content, object appointment, DateTime slot)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = time } } };
            if (content != null)
                row.Children.Add(content);
            row.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => CellTapped?.Invoke(this, new CellTappedEventArgs { Appointment = appointment, Datetime = slot }))
            });
            return row;
        }
    }
}
