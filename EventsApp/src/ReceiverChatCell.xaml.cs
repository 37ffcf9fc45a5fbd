/*
 * Chat cell code-behind whose constructor builds the controls declared in its XAML.
 */
namespace EventsApp
{
    public partial class ReceiverChatCell : BaseChatCell
    {
        public ReceiverChatCell()
        {
            InitializeComponent();
        }
    }
}
