using Xamarin.Forms;

namespace EventsApp
{
    /// <summary>
    /// Entry of the form cells: ReturnKeyType picks the keyboard's return key, IsEmail the e-mail
    /// keyboard, and DisabledTextColor is the text colour while the entry is disabled.
    /// </summary>
    public class EntryWithTitleRenderer : Entry
    {
        public static readonly BindableProperty ReturnKeyTypeProperty = BindableProperty.Create(nameof(ReturnKeyType), typeof(ReturnKeyTypes), typeof(EntryWithTitleRenderer), ReturnKeyTypes.Default,
            propertyChanged: (b, o, n) => ((Entry)b).ReturnType = ToReturnType((ReturnKeyTypes)n));
        public static readonly BindableProperty IsEmailProperty = BindableProperty.Create(nameof(IsEmail), typeof(bool), typeof(EntryWithTitleRenderer), false,
            propertyChanged: (b, o, n) => ((Entry)b).Keyboard = (bool)n ? Keyboard.Email : Keyboard.Default);
        public static readonly BindableProperty DisabledTextColorProperty = BindableProperty.Create(nameof(DisabledTextColor), typeof(Color), typeof(EntryWithTitleRenderer), Color.Default);

        public ReturnKeyTypes ReturnKeyType { get => (ReturnKeyTypes)GetValue(ReturnKeyTypeProperty); set => SetValue(ReturnKeyTypeProperty, value); }
        public bool IsEmail { get => (bool)GetValue(IsEmailProperty); set => SetValue(IsEmailProperty, value); }
        public Color DisabledTextColor { get => (Color)GetValue(DisabledTextColorProperty); set => SetValue(DisabledTextColorProperty, value); }

        // Keys Forms has no name for (Google, Join, Route, Yahoo, EmergencyCall, Continue) stay Default.
        static ReturnType ToReturnType(ReturnKeyTypes key)
        {
            switch (key)
            {
                case ReturnKeyTypes.Go: return ReturnType.Go;
                case ReturnKeyTypes.Next: return ReturnType.Next;
                case ReturnKeyTypes.Search: return ReturnType.Search;
                case ReturnKeyTypes.Send: return ReturnType.Send;
                case ReturnKeyTypes.Done: return ReturnType.Done;
                default: return ReturnType.Default;
            }
        }
    }
}
