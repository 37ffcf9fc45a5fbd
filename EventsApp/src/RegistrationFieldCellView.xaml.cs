/*
 * A list cell that exposes a title, a value, a return-key type and a password flag as bindable
 * properties for its XAML layout. It also passes entry completion on to a callback supplied by its
 * owner. OnCompleted has an event-handler signature and runs whatever callback is stored in
 * OnEntryCompleted.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationFieldCellView : BaseViewCell
    {
        #region PROPERTIES

        /// <summary>
        /// Set by whoever owns the cell; while it is null, completion does nothing.
        /// </summary>
        public Action OnEntryCompleted { get; set; }

        #endregion

        #region BINDABLE PROPERTIES

        /// <summary>
        /// Title, return type and password flag bind two-way, so values changed inside the cell
        /// flow back to the source; the value text keeps the default mode.
        /// </summary>
        public static readonly BindableProperty TitleEntryTextProperty = BindableProperty.Create("TitleEntryText", typeof(string), typeof(EntryWithTitle), string.Empty, BindingMode.TwoWay);
        public static readonly BindableProperty ValueEntryTextProperty = BindableProperty.Create("ValueEntryText", typeof(string), typeof(EntryWithTitle), string.Empty);
        /// <summary>
        /// The return key shows Done unless a binding supplies another type.
        /// </summary>
        public static readonly BindableProperty ReturnTypeProperty =BindableProperty.Create("ReturnType", typeof(ReturnKeyTypes), typeof(EntryWithTitle), ReturnKeyTypes.Done, BindingMode.TwoWay);
        public static readonly BindableProperty IsPwdProperty = BindableProperty.Create("IsPwd", typeof(bool), typeof(EntryWithTitle), false, BindingMode.TwoWay);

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
            get => (ReturnKeyTypes)GetValue(ReturnTypeProperty);
            set => SetValue(ReturnTypeProperty, value);
        }

        public bool IsPwd
        {
            get => (bool)GetValue(IsPwdProperty);
            set => SetValue(IsPwdProperty, value);
        }

        #endregion

        public RegistrationFieldCellView()
        {
            // Loads the compiled XAML, so named elements exist only after this call.
            InitializeComponent();
        }

        void OnCompleted(object sender, EventArgs e)
        {
            // The null-conditional call skips invocation when no callback was assigned.
            OnEntryCompleted?.Invoke();
        }

        public void FocusEntry()
        {
        }
    }
}
