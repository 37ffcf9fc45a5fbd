/*
 * A chat-message list cell. It copies its binding context into ViewModel and raises a change
 * notification only when the message object actually changes. It exposes a bindable FileCommand,
 * and a Container property whose setter swaps the view shown inside the container.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace EventsApp
{
    public partial class BaseChatCell : ViewCell
    {
        public static readonly BindableProperty FileCommandProperty = BindableProperty.Create(
            propertyName: "FileCommand",
            returnType: typeof(ICommand),
            declaringType: typeof(BaseChatCell),
            defaultValue: default(ICommand));

        private Core.ChatMessageModel viewModel;

        public ICommand FileCommand
        {
            get { return (ICommand)GetValue(FileCommandProperty); }
            set { SetValue(FileCommandProperty, value); }
        }

        public Core.ChatMessageModel ViewModel
        {
            get
            {
                return viewModel;
            }

            set
            {
                // Comparing references means rebinding the same message object raises no
                // PropertyChanged.
                if (viewModel != value)
                {
                    viewModel = value;
                    OnPropertyChanged(nameof(ViewModel));
                }
            }
        }

        public View Container
        {
            get
            {
                // The getter returns the container element itself, while the setter replaces only
                // its Content, so reading and writing work on different levels.
                return this.container;
            }

            set
            {
                container.Content = null;
                container.Content = value;
            }
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            // A binding context of any other type, or null, leaves ViewModel null.
            ViewModel = BindingContext as Core.ChatMessageModel;
        }

        public BaseChatCell()
        {
            InitializeComponent();
        }
    }
}
