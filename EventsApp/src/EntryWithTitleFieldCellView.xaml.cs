/*
 * Wraps a titled text entry in a reusable cell, exposing its title, value, return key and password
 * flag as bindable properties so a list or form can configure it by binding. When the entry's
 * completion event reaches OnCompleted, the cell passes it on through the OnEntryCompleted
 * callback.
 */
using System;
using Xamarin.Forms;

namespace EventsApp
{
    public partial class EntryWithTitleFieldCellView : BaseViewCell
    {
        #region Properties

        public static readonly BindableProperty TitleEntryTextProperty =
            BindableProperty.Create(
                "TitleEntryText",
                typeof(string),
                typeof(EntryWithTitle),
                string.Empty,
                BindingMode.OneWay);

        /// <summary>
        /// Two-way binding lets typed text flow back into the bound source, not just into the cell;
        /// the default is an empty string.
        /// </summary>
        public static readonly BindableProperty ValueEntryTextProperty =
            BindableProperty.Create(
                "ValueEntryText",
                typeof(string),
                typeof(EntryWithTitle),
                string.Empty,
                BindingMode.TwoWay);

        /// <summary>
        /// Defaults to Done when no binding sets the return key.
        /// </summary>
        public static readonly BindableProperty ReturnTypeProperty =
            BindableProperty.Create(
                "ReturnType",
                typeof(ReturnKeyTypes),
                typeof(EntryWithTitle),
                ReturnKeyTypes.Done,
                BindingMode.OneWay);

        /// <summary>
        /// Defaults to false, so text stays visible unless a binding turns masking on.
        /// </summary>
        public static readonly BindableProperty IsPwdProperty =
            BindableProperty.Create(
                "IsPwd",
                typeof(bool),
                typeof(EntryWithTitle),
                false,
                BindingMode.OneWay);

        /// <summary>
        /// Optional hook for the host page; leaving it null is allowed.
        /// </summary>
        public Action OnEntryCompleted { get; set; }

        public string TitleEntryText
        {
            get { return (string)GetValue(TitleEntryTextProperty); }
            set { SetValue(TitleEntryTextProperty, value); }
        }
        public string ValueEntryText
        {
            get { return (string)GetValue(ValueEntryTextProperty); }
            set { SetValue(ValueEntryTextProperty, value); }
        }

        public ReturnKeyTypes ReturnType
        {
            get { return (ReturnKeyTypes)GetValue(ReturnTypeProperty); }
            set { SetValue(ReturnTypeProperty, value); }
        }

        public bool IsPwd
        {
            get { return (bool)GetValue(IsPwdProperty); }
            set { SetValue(IsPwdProperty, value); }
        }

        #endregion

        public EntryWithTitleFieldCellView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The null-conditional invoke makes completion a no-op when no callback has been assigned.
        /// </summary>
        private void OnCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted?.Invoke();
        }

        public void FocusEntry() { }
    }
}   
