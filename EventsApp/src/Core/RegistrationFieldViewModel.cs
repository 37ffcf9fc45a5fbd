/*
 * Describes one field of a registration form: its title with a required marker, its text,
 * visibility and editing flags, and an action button. Setting TypeButton picks the button's icon.
 * OpenAct hands a non-empty Text to the user-command service resolved from the container, which
 * opens the phone, mail or a URI depending on the same TypeButton. Properties raise ReactiveUI
 * change notifications, except FieldTitle and HeightRequest, which are worked out on read.
 */
using AppCore.PagesModule;
using AppCore.Routing;
using Nostromo;
using ReactiveUI;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EventsApp.Core
{
    public class RegistrationFieldViewModel : BaseCellViewModel
    {
        private Interfaces.IUserCommand userCommand;

        public ICommand OpenAct { get; set; }


        /// <summary>
        /// The setter raises no notification itself; SetIcon updates ImageIcon, which does.
        /// </summary>
        public TypeAction TypeButton
        {
            get { return typeButton; }
            set
            {
                typeButton = value;
                SetIcon();
            }
        }

        /// <summary>
        /// Reads as the base Title plus " *" when required, e.g. "Email *"; setting it writes Title
        /// directly, and changing IsRequired raises no notification for this property.
        /// </summary>
        public string FieldTitle
        {
            get
            {
                string required = _isRequired ? " *" : "";
                return Title + required;
            }
            set { Title = value; }
        }

        /// <summary>
        /// Returned as text: "100" while visible and "0" when hidden; changing IsVisible raises no
        /// notification for this property.
        /// </summary>
        public string HeightRequest
        {
            get
            {
                if (_isVisible)
                {
                    return "100";
                }
                else
                {
                    return "0";
                }

            }
        }

        private string _text;
        public string Text
        {
            get { return _text; }
            set { this.RaiseAndSetIfChanged(ref _text, value); }
        }

        private bool _isEditable = true;
        public bool IsEditable
        {
            get { return _isEditable; }
            set { this.RaiseAndSetIfChanged(ref _isEditable, value); }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get { return _isVisible; }
            set { this.RaiseAndSetIfChanged(ref _isVisible, value); }
        }

        private bool _isRequired = true;
        public bool IsRequired
        {
            get { return _isRequired; }
            set { this.RaiseAndSetIfChanged(ref _isRequired, value); }
        }

        private string _imageIcon;
        public string ImageIcon
        {
            get { return _imageIcon; }
            set { this.RaiseAndSetIfChanged(ref _imageIcon, value); }
        }

        private bool _isIconVisible = true;
        public bool IsIconVisible
        {
            get
            {
                return _isIconVisible;
            }
            set { this.RaiseAndSetIfChanged(ref _isIconVisible, value); }
        }

        private bool _isPwd = true;
        public bool IsPwd
        {
            get { return _isPwd; }
            set { this.RaiseAndSetIfChanged(ref _isPwd, value); }
        }

        private TypeAction typeButton;
        private bool _isEmail;
        public bool IsEmail
        {
            get { return _isEmail; }
            set { this.RaiseAndSetIfChanged(ref _isEmail, value); }
        }

        public RegistrationFieldViewModel()
        {
            OpenAct = ReactiveCommand.CreateFromTask(() => HandleButtonTap());
            // Overrides the field initializer, so fields start optional, while visibility stays
            // true.
            _isRequired = false;
            _isVisible = true;
            // The user-command service must already be registered in the default container, since
            // it is resolved each time a field is built.
            userCommand = Container.Default.Resolve<Interfaces.IUserCommand>();
        }

        private async Task HandleButtonTap()
        {
            // Null or empty text makes the tap do nothing.
            if (!string.IsNullOrEmpty(Text))
            {
                switch (TypeButton)
                {
                    case TypeAction.Tel:
                        userCommand.OpenPhone(Text);
                        break;
                    case TypeAction.Mail:
                        userCommand.OpenEmail(Text);
                        break;
                    // Any type other than Tel or Mail treats the text as a URI.
                    default:
                        userCommand.OpenUri(Text);
                        break;
                }
            }
        }

        /// <summary>
        /// Icon names use the [[...]] form, and every type other than Tel or Mail gets the browser
        /// icon.
        /// </summary>
        private void SetIcon()
        {
            switch (TypeButton)
            {
                case TypeAction.Tel:
                    ImageIcon = "[[fal-phone]]";
                    break;
                    case TypeAction.Mail:
                    ImageIcon = "[[fal-envelope]]";
                    break;
                default:
                    ImageIcon = "[[fal-browser]]";
                    break;
            }
        }
    }
}
