using EventsApp.Core;
using Nostromo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EventsApp
{
    /// <summary>
    /// The people of a chat's groups; a tap opens the chat with that person.
    /// </summary>
    [ViewFor(typeof(ChatPeoplePageViewModel))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatPeoplePage : ViewPage
    {
        public ChatPeoplePage()
        {
            InitializeComponent();
            list.ItemTapped += OnItemTapped;
        }

        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            list.SelectedItem = null;
            await ((ChatPeoplePageViewModel)ViewModel).OnItemTap(e.Item as PeopleChatModel);
        }
    }
}
