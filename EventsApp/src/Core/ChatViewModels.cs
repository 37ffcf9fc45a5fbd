/*
 * Shows a chat room by merging history fetched once from ChatApi with messages pushed live by
 * ChatHub, matching rows to messages by message id so no message is listed twice. A sent message
 * first appears as a local row in the Sending state. When SendMessage returns, that row takes the
 * server's id, or gives way to the hub's echo if the echo already arrived. A photo is first stored
 * through Content under a room-scoped key, then sent as a message whose text is the file name.
 * ChatPeoplePageViewModel lists group members and builds the same room ids, so both sides of a
 * one-to-one chat open one room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppCore.DeferredAppContentModule;
using AppCore.Interfaces;
using AppPagesModule;
using EventsApp.API;
using EventsWS;
using MvvmHelpers;
using Nostromo;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ReactiveUI;
using Xam.Reactive.Concurrency;

namespace EventsApp.Core
{
    /// <summary>
    /// A chat room: its history, then each message the hub pushes while the page is shown; send a
    /// text or attach a photo; a tap on a message with a file downloads and opens it.
    /// </summary>
    public class ChatMessagesPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Set from outside, not by either constructor; Appearing, Send, AttachPhoto and OnItemTap
        /// all use them, so they must be assigned before the page appears.
        /// </summary>
        public AppChatModule ChatApi { get; set; }
        public ChatModule ChatHub { get; set; }
        public DeferredAppContentModule Content { get; set; }

        public string ModuleId { get; }
        public string RoomId { get; }
        public bool IsStaff { get; }
        public ChatType Type { get; }

        /// <summary>
        /// Maps user id to display name; Fill uses it only when a message carries no SenderName.
        /// </summary>
        private readonly Dictionary<string, string> _userInvolved;
        /// <summary>
        /// Subscription to the hub for this room, open only between Appearing and Disappearing.
        /// </summary>
        private IDisposable _live;
        /// <summary>
        /// Set only once a history fetch returns non-null, so a failed fetch is retried on the next
        /// Appearing; after that, Appearing only resubscribes.
        /// </summary>
        private bool _loaded;

        public ExtraObservableCollection<ChatMessageModel> Items { get; } = new ExtraObservableCollection<ChatMessageModel>();

        private string _messageText;
        public string MessageText
        {
            get => _messageText;
            set => this.RaiseAndSetIfChanged(ref _messageText, value);
        }

        public string ChatPlaceholder { get; }
        public ICommand SendMessageCommand { get; }
        public ICommand AttachFileCommand { get; }

        public ChatMessagesPageViewModel(IAppCoreContext context, string title, string moduleId, string roomId, bool isStaff = false, Dictionary<string, string> userInvolved = null, ChatType type = ChatType.StaffChat) : base(context)
        {
            Title = title;
            ModuleId = moduleId;
            RoomId = roomId;
            IsStaff = isStaff;
            Type = type;
            // An empty dictionary in place of null lets Fill call TryGetValue without a null
            // check.
            _userInvolved = userInvolved ?? new Dictionary<string, string>();
            ChatPlaceholder = Catalog.GetValue("WriteMessage");
            // MessageText is read when the command runs, not when it is built.
            SendMessageCommand = ReactiveCommand.CreateFromTask(() => Send(MessageText, null));
            AttachFileCommand = ReactiveCommand.CreateFromTask(AttachPhoto);
        }

        /// <summary>
        /// A one-to-one chat: the room is named after the ids of the users involved (id to name).
        /// </summary>
        public ChatMessagesPageViewModel(IAppCoreContext context, string title, string moduleId, Dictionary<string, string> userInvolved, ChatType type)
            : this(context, title, moduleId, SingleRoom(userInvolved.Keys), false, userInvolved, type)
        {
        }

        /// <summary>
        /// Ordinal sorting makes the id independent of who opens the chat and of the device
        /// culture: ids "b7" and "a3" give "a3_b7" from either side.
        /// </summary>
        public static string SingleRoom(IEnumerable<string> userIds) => string.Join("_", userIds.OrderBy(id => id, StringComparer.Ordinal));

        public override async Task Appearing()
        {
            await base.Appearing();
            // Subscribing before the history fetch keeps messages pushed during the fetch;
            // ObserveOn puts every Items change on the UI thread, and Show merges a message seen
            // in both sources into one row.
            _live = ChatHub.Messages(RoomId).ObserveOn(XamarinDispatcherScheduler.Current).Subscribe(Show);
            if (!_loaded)
            {
                var history = await ChatApi.FetchMessages(ModuleId, RoomId);
                if (history != null)
                {
                    _loaded = true;
                    // History is sorted by Date before being added, because rows are shown in the
                    // order they are added.
                    foreach (var message in history.OrderBy(m => m.Date))
                        Show(message);
                }
            }
        }

        public override async Task Disappearing()
        {
            // Stops live updates while the page is hidden; the next Appearing opens a new
            // subscription.
            _live?.Dispose();
            _live = null;
            await base.Disappearing();
        }

        /// <summary>
        /// Opens the message's file, downloading it first (the row shows the progress).
        /// </summary>
        public async void OnItemTap(Message message)
        {
            // The null-conditional also covers a null message, which returns here.
            if (string.IsNullOrEmpty(message?.FileKey))
                return;
            // Finds the row by reference to the Message that Fill stored; it can be null, and then
            // Fetch gets no row to report progress on.
            var model = Items.FirstOrDefault(i => i.SignlRMessage == message);
            try
            {
                // Downloads only when the file is not cached yet.
                if (!Content.IsFetched(message.FileKey))
                    await Content.Fetch(new[] { message.FileKey }, model);
                // Marks the row complete whether the file was just fetched or was already cached.
                if (model != null)
                    model.DownloadProgress = 1;
                Container.Default.Resolve<IFilePicker>().OpenFileInModal(Content.GetLocalPath(message.FileKey));
            }
            catch (Exception e)
            {
                // This is async void, so no caller can observe a failure; every exception is
                // logged and shown as an alert here.
                logger.ErrorException("chat file " + message.FileKey, e);
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("CommunicationError"));
            }
        }

        private void Show(Message message)
        {
            // The hub echoes what this page sent: a message already shown is only updated.
            var model = Items.FirstOrDefault(i => i.IdMessage != null && i.IdMessage == message.MessageId);
            // Rows still being sent have a null IdMessage and never match, so an echo arriving
            // before SendMessage returns gets its own row; Send later removes its local row in
            // favour of it.
            if (model == null)
            {
                model = new ChatMessageModel();
                Items.Add(model);
            }
            Fill(model, message);
        }

        private void Fill(ChatMessageModel model, Message message)
        {
            model.IdMessage = message.MessageId;
            model.SignlRMessage = message;
            // A message counts as received when its sender differs from the signed-in user's id.
            model.IsReceiverMessage = message.SenderId != Context.UserIdentity?.UserIdentifier;
            // Sender falls back from SenderName to the name in _userInvolved, then to the raw id:
            // no SenderName, SenderId "u1" and an entry "u1" to "N1" give "N1".
            model.Sender = message.SenderName ?? (_userInvolved.TryGetValue(message.SenderId ?? "", out var name) ? name : message.SenderId);
            model.Message = message.Text;
            model.MessageDate = message.Date.ToLocalTime();
            model.FileKey = message.FileKey ?? "";
            // Converts through int, so the message status and ChatState have to share numeric
            // values.
            model.State = (ChatState)(int)message.Status;
            if (!string.IsNullOrEmpty(message.FileKey))
            {
                // A cached file shows as complete; FileCommand captures this message, so a tap
                // opens the file of this row.
                model.DownloadProgress = Content.IsFetched(message.FileKey) ? 1 : 0;
                model.FileCommand = ReactiveCommand.Create(() => OnItemTap(message));
            }
        }

        private async Task Send(string text, string fileKey)
        {
            // Blank text with no file sends nothing; a photo always has a file key and goes
            // through.
            if (string.IsNullOrWhiteSpace(text) && fileKey == null)
                return;

            var model = new ChatMessageModel
            {
                IsReceiverMessage = false,
                Sender = Context.UserIdentity?.UserName,
                Message = text,
                MessageDate = DateTime.Now,
                FileKey = fileKey ?? "",
                DownloadProgress = fileKey == null ? 0 : 1,
                State = ChatState.Sending
            };
            Items.Add(model);
            // Only typed messages clear the input box, so attaching a photo keeps a draft.
            if (fileKey == null)
                MessageText = string.Empty;

            var sent = await ChatApi.SendMessage(ModuleId, RoomId, text, fileKey);
            if (sent == null)
            {
                // A failed send keeps the row, marked Failed, with no id.
                model.State = ChatState.Failed;
                return;
            }
            // The hub may have shown the echo already: then that row stays and this one goes.
            var echo = Items.FirstOrDefault(i => i != model && i.IdMessage == sent.MessageId);
            // Otherwise Fill gives the row the server id, so a later echo updates this row instead
            // of adding one.
            if (echo != null)
                Items.Remove(model);
            else
                Fill(model, sent);
        }

        /// <summary>
        /// Stores a photo from the gallery as content of the room and sends it as a message.
        /// </summary>
        private async Task AttachPhoto()
        {
            // Cancelling the picker yields null and nothing is sent.
            var photo = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions { CompressionQuality = 20, PhotoSize = PhotoSize.Small });
            if (photo == null)
                return;

            // The key is scoped to the room and unique per upload: room "r1" and photo "x.jpg"
            // give "/chat/r1/" followed by 32 hex digits and ".jpg".
            var key = $"/chat/{RoomId}/{Guid.NewGuid():N}{System.IO.Path.GetExtension(photo.Path)}";
            using (photo)
            using (var stream = photo.GetStream())
            {
                var stored = await Content.Store(key, stream);
                // A failed store shows an alert and sends no message.
                if (!stored.Success)
                {
                    await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(Catalog.GetValue("CommunicationError"));
                    return;
                }
            }
            // The message text is the photo's file name, and the key links the stored content.
            await Send(System.IO.Path.GetFileName(photo.Path), key);
        }
    }

    /// <summary>
    /// The people of a chat's groups: a tap opens the chat with that person (for staff, the
    /// person's staff room; otherwise a one-to-one room).
    /// </summary>
    public class ChatPeoplePageViewModel : BaseViewModel
    {
        public PeopleModule People { get; set; }

        private readonly string _moduleId;
        private readonly string[] _groupId;
        private readonly bool _isStaff;
        private readonly ChatType _type;

        public ExtraObservableCollection<PeopleChatModel> Items { get; } = new ExtraObservableCollection<PeopleChatModel>();

        public ChatPeoplePageViewModel(IAppCoreContext context, string title, string moduleId, string[] groupId, bool isStaff, ChatType type) : base(context)
        {
            Title = title;
            _moduleId = moduleId;
            // A null group list becomes empty, which is passed on to GetPeopleInGroup.
            _groupId = groupId ?? new string[0];
            _isStaff = isStaff;
            _type = type;
        }

        public override async Task Appearing()
        {
            await base.Appearing();
            // People load once per page; an empty result loads again on the next Appearing.
            if (Items.Any())
                return;

            var me = Context.UserIdentity.UserIdentifier;
            var avatars = Context.ResolveModule<AvatarManagerModule>();
            var people = await People.GetPeopleInGroup(_groupId, null);
            // The signed-in user is left out; staff rooms are "<id>_staff", and other rooms come
            // from SingleRoom, so "a3" viewing "b7" gets "a3_b7", as "b7" viewing "a3" does.
            Items.ReplaceRange(people.Where(p => p.Person.CorrelationId != me).Select(p => new PeopleChatModel(avatars)
            {
                CorrelationId = p.Person.CorrelationId,
                Name = p.FullName,
                Company = p.Person.Company,
                AvatarFileKey = p.Person.CorrelationId,
                ChatId = _isStaff ? $"{p.Person.CorrelationId}_staff" : ChatMessagesPageViewModel.SingleRoom(new[] { me, p.Person.CorrelationId })
            }).ToList());
        }

        public async Task OnItemTap(PeopleChatModel person)
        {
            if (person == null)
                return;

            if (_isStaff)
            {
                // Staff open the person's staff room directly, using the ChatId built in
                // Appearing.
                await Navigator.PushAsync(Build.ViewModel(() => new ChatMessagesPageViewModel(Context, person.Name, _moduleId, person.ChatId, true, null, _type)));
                return;
            }

            // Both ids map to names; the chat constructor derives the room from these keys through
            // SingleRoom, which gives the same id as ChatId.
            var users = new Dictionary<string, string>
            {
                [Context.UserIdentity.UserIdentifier] = Context.UserIdentity.UserName,
                [person.CorrelationId] = person.Name
            };
            await Navigator.PushAsync(Build.ViewModel(() => new ChatMessagesPageViewModel(Context, person.Name, _moduleId, users, _type)));
        }
    }
}
