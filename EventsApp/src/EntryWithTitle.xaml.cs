/*
 * Wraps a labelled text entry in a StackLayout whose XAML children bind to the control itself, so
 * a page can set a title, a two-way value, the return key, password mode and the keyboard through
 * bindable properties. The constructor loads the XAML and hooks the inner entry's Completed event,
 * which is relayed to the OnEntryCompleted callback; a page can react there, for example by
 * calling FocusEntry on the next field. Each child added to the layout gets this control as its
 * BindingContext and loses it when removed, which is what lets the XAML bindings reach these
 * properties.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EntryWithTitle : StackLayout
    {
        /// <summary>
        /// Optional callback run when the user completes the inner entry; while it is null,
        /// completion does nothing.
        /// </summary>
        public Action OnEntryCompleted { get; set; }

        public EntryWithTitle()
        {
            InitializeComponent();
            // Must come after InitializeComponent, because entry is only assigned once the XAML
            // has been loaded.
            entry.Completed += OnCompleted;
        }

        void OnCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted?.Invoke();
        }

        public void FocusEntry()
        {
            entry.Focus();
        }

        public string TitleEntryText
        {
            get => (string)GetValue(TitleEntryTextProperty);
            set => SetValue(TitleEntryTextProperty, value);
        }


        public string ValueEntryText
        {
            get => (string)GetValue(ValueEntryTextProperty);
            set => SetValue(ValueEntryTextProperty, value);
        }

        public ReturnKeyTypes ReturnType
        {
            get => (ReturnKeyTypes)GetValue(ReturnTypeProperty);
            set => SetValue(ReturnTypeProperty, value);
        }

        public bool IsPwd
        {
            get => (bool)GetValue(IsPwdProperty);
            set => SetValue(IsPwdProperty, value);
        }

        public bool IsEmail
        {
            get => (bool)GetValue(IsEmailProperty);
            set
            {
                SetValue(IsEmailProperty, value);
                // Only true switches to the email keyboard; setting false leaves KeyboardType as
                // it was.
                if (value)
                {
                    KeyboardType = Keyboard.Email;
                }
            }
        }

        public Keyboard KeyboardType
        {
            get => (Keyboard)GetValue(KeyboardTypeProperty);
            set => SetValue(KeyboardTypeProperty, value);
        }

        public static readonly BindableProperty TitleEntryTextProperty =
            BindableProperty.Create(nameof(TitleEntryText), typeof(string), typeof(EntryWithTitle), string.Empty, defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// TwoWay by default, so text typed into the inner entry flows back to a bound view model.
        /// </summary>
        public static readonly BindableProperty ValueEntryTextProperty =
            BindableProperty.Create(nameof(ValueEntryText), typeof(string), typeof(EntryWithTitle), string.Empty, defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ReturnTypeProperty =
            BindableProperty.Create(nameof(ReturnType), typeof(ReturnKeyTypes), typeof(EntryWithTitle), ReturnKeyTypes.Done, defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty IsPwdProperty =
            BindableProperty.Create(nameof(IsPwd), typeof(bool), typeof(EntryWithTitle), false, defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty IsEmailProperty =
            BindableProperty.Create(nameof(IsEmail), typeof(bool), typeof(EntryWithTitle), false, BindingMode.OneWay, null, propertyChanged: (bindable, oldValue, newValue) =>
            {
                // Repeats the setter's rule for values set through bindings or SetValue, which
                // skip the CLR setter; it runs only when the value actually changes.
                if ((bool)newValue) (bindable as EntryWithTitle).KeyboardType = Keyboard.Email;
            });

        public static readonly BindableProperty KeyboardTypeProperty =
            BindableProperty.Create(nameof(KeyboardType), typeof(Keyboard), typeof(EntryWithTitle), Keyboard.Default, BindingMode.OneWay);

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            // Children created by InitializeComponent resolve their bindings against this
            // control's properties instead of the inherited page context.
            child.BindingContext = this;
        }

        protected override void OnChildRemoved(Element child)
        {
            base.OnChildRemoved(child);
            // Detaches a removed child so it no longer resolves bindings against this control.
            child.BindingContext = null;
        }
    }
}
