// Stand-in for Droid/NotificationService.cs (registration with the Azure notification hub) and for
// the Firebase services of EduApp/Droid (a new token; a push message received): the device token
// and its tags are registered with the events server, which stands in for the hub, and shown on the
// text screen; the pushes for the token are fetched from it every two seconds and handed to
// Receive(data), which filters and shows them as the Android receiver does; OpenNotification()
// is the person's tap on the one shown last, which brings its extras (routeTo) to the activity
// (ContentIntent, set by the host to MainActivity's OnNewIntent and OnResume).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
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
        static readonly HttpClient http = new HttpClient();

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
            // The token Firebase would give this device: a new one each start.
            obsDeviceToken = new BehaviorSubject<string>(Guid.NewGuid().ToString("N"));

            obsDeviceToken
                .DistinctUntilChanged()
                .CombineLatest(
                    App.MainContext.OnPropertyChanged(m => m.UserIdentity).DistinctUntilChanged(),
                    App.MainContext.OnItemChanged("AppPages.NotificationChannel").Select(c => c as string).DistinctUntilChanged(),
                    (dToken, userId, channel) => Tuple.Create(dToken, userId, channel))
                .Sample(TimeSpan.FromMilliseconds(2000))
                .Subscribe(t => registerDevice(t.Item1, t.Item2, t.Item3));
            Task.Run(fetchPushes);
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
            var token = obsDeviceToken.Value;
            if (!hubCall(HttpMethod.Put, token, tags))
            {
                return;
            }
            lock (hub)
            {
                RegisteredDeviceToken = token;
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
            string token;
            lock (hub)
            {
                token = RegisteredDeviceToken;
                RegisteredDeviceToken = null;
                RegisteredTags = null;
            }
            if (token != null)
            {
                hubCall(HttpMethod.Delete, token, null);
            }
        }

        /// <summary>A call to the hub's registration of the token (with the tags to register); false, and shown, when it fails.</summary>
        static bool hubCall(HttpMethod method, string token, string[] tags)
        {
            var request = new HttpRequestMessage(method, $"{Globals.AppServerUrl}push/devices/{Uri.EscapeDataString(token)}");
            if (tags != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(tags), Encoding.UTF8, "application/json");
            }
            try
            {
                http.SendAsync(request).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception exc)
            {
                Screen.Notice($"Push: the notification hub failed: {exc.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>Firebase's delivery: the pushes queued for this device's token are taken every two seconds and received.</summary>
        async Task fetchPushes()
        {
            while (true)
            {
                await Task.Delay(2000);
                try
                {
                    var json = await http.GetStringAsync($"{Globals.AppServerUrl}push/devices/{Uri.EscapeDataString(obsDeviceToken.Value)}/messages");
                    foreach (var data in JsonConvert.DeserializeObject<Dictionary<string, string>[]>(json))
                    {
                        Receive(data);
                    }
                }
                catch (HttpRequestException)
                {
                    // The server is away: its pushes wait for the next try.
                }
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
