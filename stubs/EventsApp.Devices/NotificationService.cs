// Stand-in for Droid/NotificationService.cs (registration with the Azure notification hub) and for
// the Firebase services of EduApp/Droid (a new token; a push message received): the hub's
// registration (device token and tags) is kept here and shown on the text screen; Receive(data)
// is a push message arriving, filtered and shown as the Android receiver does, and OpenNotification()
// is the person's tap on it, which brings its extras (routeTo) to the activity (ContentIntent, set by
// the host to MainActivity's OnNewIntent and OnResume).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using AppCore.Interfaces;
using AppCore.XamAnd.Implementations;
using EventsApp.Core;
using Hubs;
using Newtonsoft.Json;
using Xamarin.Forms.Platform.Text;

[assembly: Xamarin.Forms.Dependency(typeof(EventsApp.Devices.NotificationService))]
namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class NotificationService : INotificationService
    {
        IPersistenceAppModule _persistence;
        IPersistenceAppModule Persistence => _persistence ?? (_persistence = App.MainContext.ResolveModule<IPersistenceAppModule>());
        BehaviorSubject<string> obsDeviceToken { get; set; }
        readonly object hub = new object();

        public const String UserIdKeyPersistance = "notificationFilterUserId";
        public const String UserGroupsKeyPersistance = "notificationFilterUserGroup";
        public const String LanguageKeyPersistance = "notificationFilterLanguage";

        /// <summary>What a tap on a shown notification starts: the host's activity, given the extras.</summary>
        public static Action<IDictionary<string, string>> ContentIntent { get; set; }

        public string[] Tags => _tags;
        string[] _tags;

        /// <summary>The hub's registration: the device token and its tags; null while unregistered.</summary>
        public string RegisteredDeviceToken { get; private set; }
        public string[] RegisteredTags { get; private set; }

        /// <summary>The extras of the last notification shown (one pending intent, as on Android), until tapped.</summary>
        public IDictionary<string, string> Pending { get; private set; }

        public NotificationService()
        {
            // No Firebase token here until SetDeviceToken gives one.
            obsDeviceToken = new BehaviorSubject<string>("");

            obsDeviceToken
                .DistinctUntilChanged()
                .CombineLatest(
                    App.MainContext.OnPropertyChanged(m => m.UserIdentity).DistinctUntilChanged(),
                    App.MainContext.OnItemChanged("AppPages.NotificationChannel").Select(c => c as string).DistinctUntilChanged(),
                    (dToken, userId, channel) => Tuple.Create(dToken, userId, channel))
                .Sample(TimeSpan.FromMilliseconds(2000))
                .Subscribe(t => registerDevice(t.Item1, t.Item2, t.Item3));
        }

        private void registerDevice(string dToken, IUserIdentity userId, string channel)
        {
            UnRegisterForRemote();

            if (dToken != null && userId != null && channel != null && !string.IsNullOrEmpty(userId.UserIdentifier))
            {
                var userGroups = userId.GetClaims().Where(c => c.StartsWith("g_", StringComparison.InvariantCultureIgnoreCase)).ToArray();
                var userIdTag = $"user_{userId.UserIdentifier}";
                var languageTag = $"channel_{channel}";
                Persistence.Set(LanguageKeyPersistance, languageTag);
                Persistence.Set(UserIdKeyPersistance, userIdTag);
                Persistence.Set(UserGroupsKeyPersistance, JsonConvert.SerializeObject(userGroups));
                RegisterForRemoteNotificationsWithTags(new[] { userIdTag, languageTag }.Concat(userGroups).ToArray());
            }
            else if (dToken != null)
            {
                RegisterForRemoteNotificationsWithTags(new string[] { });
            }
        }

        public void RegisterForRemoteNotificationsWithTags(params string[] tags)
        {
            _tags = tags;
            lock (hub)
            {
                RegisteredDeviceToken = obsDeviceToken.Value;
                RegisteredTags = tags;
            }
            Screen.Notice(tags.Length == 0 ? "Push: device registered without tags" : $"Push: device registered with tags: {string.Join(", ", tags)}");
        }

        public void SetDeviceToken(object token)
        {
            obsDeviceToken.OnNext(token.ToString());
        }

        public void UnRegisterForRemote()
        {
            lock (hub)
            {
                RegisteredDeviceToken = null;
                RegisteredTags = null;
            }
        }

        /// <summary>
        /// A push message's data arrives (MyFirebaseReceiverService.OnMessageReceived): it is shown,
        /// and true returned, only when its user, channel and groups match the saved filter and the
        /// app is in the background.
        /// </summary>
        public bool Receive(IDictionary<string, string> data)
        {
            var persistence = new PersistenceAppModule();
            var currentCorrId = persistence.Get(UserIdKeyPersistance);
            var currChannel = persistence.Get(LanguageKeyPersistance);
            var savedGroups = persistence.Get(UserGroupsKeyPersistance);
            var currGroups = string.IsNullOrEmpty(savedGroups) ? new List<string>() : JsonConvert.DeserializeObject<string[]>(savedGroups).ToList();

            string messageBody = Globals.AppDefaultNotifMessage, messageTitle = string.Empty, userId = "", userChannel = "", group = "";
            var groups = new string[] { };
            if (data.Any())
            {
                data.TryGetValue("message", out messageBody);
                data.TryGetValue("userId", out userId);
                data.TryGetValue("userChannel", out userChannel);
                data.TryGetValue("group", out group);
                data.TryGetValue("title", out messageTitle);
            }
            if (!string.IsNullOrEmpty(group))
            {
                groups = JsonConvert.DeserializeObject<string[]>(group);
            }

            if (!forward(userId, userChannel, groups, currentCorrId, currChannel, currGroups) || App.ApplicationStateForground)
            {
                return false;
            }

            var extras = new Dictionary<string, string>(data);
            if (!extras.ContainsKey("routeTo"))
            {
                extras["routeTo"] = "notification";
            }
            Pending = extras;
            Screen.Notice($"Notification [{(string.IsNullOrWhiteSpace(userChannel) ? "default" : userChannel)}] {messageTitle}: {messageBody}");
            return true;
        }

        /// <summary>The person taps the notification shown last: its extras go to the activity.</summary>
        public void OpenNotification()
        {
            var extras = Pending ?? throw new InvalidOperationException("no notification shown");
            Pending = null;
            ContentIntent?.Invoke(extras);
        }

        // Empty userId, userChannel and groups each act as a wildcard; every criterion set must match.
        static bool forward(string userId, string userChannel, string[] groups, string currentCorrId, string currChannel, List<string> currGroups)
        {
            bool isInGroup() => groups != null && currGroups.Any(g => groups.Contains(g));
            var noGroups = groups == null || !groups.Any();
            var channelMatches = currChannel?.Equals(userChannel) ?? false;
            var idMatches = currentCorrId?.Equals(userId) ?? false;

            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(userChannel) && noGroups)
                return true;
            if (string.IsNullOrEmpty(userId) && noGroups && channelMatches)
                return true;
            if (string.IsNullOrEmpty(userChannel) && noGroups && idMatches)
                return true;
            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(userChannel) && isInGroup())
                return true;
            if (string.IsNullOrEmpty(userId) && isInGroup() && channelMatches)
                return true;
            if (string.IsNullOrEmpty(userChannel) && isInGroup() && idMatches)
                return true;
            if (!noGroups && channelMatches && idMatches)
                return true;
            return idMatches && channelMatches && isInGroup();
        }
    }
}
