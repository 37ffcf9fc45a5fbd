/*
 * Handles incoming Firebase data messages. It copies the payload into a dictionary, reloads this
 * device's stored filter (user id, language channel, groups), and decides whether the message
 * targets this device. When it does and the app is not in the foreground, it posts a system
 * notification that opens MainActivity with the payload as intent extras. OnCreate has to run
 * first so the persistence module exists before the filter is read, and the filter fields are
 * shared state read by the matching helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Android.App;
using Android.Content;
using Android.Media;

using AndroidX.Core.App;
using AndroidX.Core.Content;

using AppCore.XamAnd.Implementations;
using Nostromo;

using EventsApp;
using EventsApp.Core;
using EventsApp.Droid;

using Firebase.Messaging;

using Newtonsoft.Json;
using SQLite;

namespace EduApp.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseReceiverService : FirebaseMessagingService
    {
        private PersistenceAppModule persistence;
        private string _currentCorrId = "";
        private string _currChannel =  "";
        // Stored group ids of this device; only replaced when the persisted JSON value is
        // non-empty.
        private List<string> _currGroups = new List<string>();

        const string TAG = "MyFirebaseMsgService";
        public override void OnCreate()
        {
            base.OnCreate();
            persistence = new PersistenceAppModule();

        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            Dictionary<string, string> aux = new Dictionary<string, string>();

            //from firebase
            foreach (var dt in message.Data)
            {
                aux.Add(dt.Key, dt.Value);
            }

            // Reloaded on every message, so a filter saved by the app since the previous message
            // takes effect.
            GetCurrentCorrIdAndChannel();

            System.Console.WriteLine("Received message");

            String messageBody = Globals.AppDefaultNotifMessage;
            string messageTitle = string.Empty;
            string userId = "", userChannel = "";
            string[] groups = new string[] { };
            string group = "";



            if (aux.Any())
            {
                aux.TryGetValue("message", out messageBody);
                aux.TryGetValue("userId", out userId);
                aux.TryGetValue("userChannel", out userChannel);

                aux.TryGetValue("group", out group);
                aux.TryGetValue("title", out messageTitle);
            }

            // Below API 24 the app name is prefixed, e.g. "MyApp - News" for a title of "News".
            if ((int)Android.OS.Build.VERSION.SdkInt < 24) // Build.VERSION_CODES.N)
            {
                messageTitle = this.Resources.GetText(this.Resources.GetIdentifier("app_name", "string", this.PackageName)) + " - " + messageTitle;
            }

            // The group value is a JSON string array such as ["a","b"]; without it groups stays an
            // empty array.
            if (!string.IsNullOrEmpty(group))
            {
                groups = JsonConvert.DeserializeObject<string[]>(group);
            }
            

            // Messages that pass the filter are dropped while the app is in the foreground.
            if (forwardNotificationMessage(userId, userChannel, groups) && !App.ApplicationStateForground)
            {
                System.Console.WriteLine("It's for me");
                createNotification(messageTitle, messageBody, userChannel, 0, aux);
            }
          
        }


        // Returns true when every target the message names matches this device, or when it names
        // none. Example: stored user "42", channel "en"; a message with userId "42", no channel
        // and no groups passes the user-id branch. A message with only userChannel "fr" fails
        // every branch and is filtered out. Channel and id tests use ordinal Equals on the stored
        // value, so a missing stored value never matches.
        private  bool forwardNotificationMessage(string userId, string userChannel, string[] groups)
        {
            bool validNotification = true;
            //Filter was not applied, so a message should be send
            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(userChannel) && (groups == null || !groups.Any()))
            {
                validNotification = true;
            }
            //User taggued a reciver by channel  
            else if (string.IsNullOrEmpty(userId) && (groups == null || !groups.Any()) && (_currChannel?.Equals(userChannel) ?? false))
            {
                validNotification = true;
            }

            //User taggued a reciver by id  
            else if (string.IsNullOrEmpty(userChannel) && (groups == null || !groups.Any()) && (_currentCorrId?.Equals(userId) ?? false))
            {
                validNotification = true;
            }


            //User taggued a reciver by userGroup id  
            else if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(userChannel) &&  IsInGroup(groups))
            {
                validNotification = true;
            }

            //User taggued a reciver by userGroup id and Channel
            else if (string.IsNullOrEmpty(userId) && IsInGroup(groups) && (_currChannel?.Equals(userChannel) ?? false))
            {
                validNotification = true;
            }

            //User taggued a reciver by userGroup id and user id
            else if (string.IsNullOrEmpty(userChannel) && IsInGroup(groups) && (_currentCorrId?.Equals(userId) ?? false))
            {
                validNotification = true;
            }

            //User taggued a reciver by userGroup id and user id and channel
            else if ((groups != null && groups.Any()) && (_currChannel?.Equals(userChannel) ?? false) && (_currentCorrId?.Equals(userId) ?? false))
            {
                validNotification = true;
            }
            //Checks if user id matches that given by the message
            else if ( ((_currentCorrId?.Equals(userId) ?? false) && (_currChannel?.Equals(userChannel) ?? false)) && IsInGroup(groups))
            {
                validNotification = true;
            }
            else
            {
                validNotification = false;
            }


            return validNotification;
        }


        // Reads the persisted filter under the keys notificationFilterUserId,
        // notificationFilterLanguage and notificationFilterUserGroup; the group value is a JSON
        // string array.
        private void GetCurrentCorrIdAndChannel()
        {
            _currentCorrId = persistence.Get("notificationFilterUserId");
            _currChannel = persistence.Get("notificationFilterLanguage");

            var groups = persistence.Get("notificationFilterUserGroup");

            if (!string.IsNullOrEmpty(groups))
            {
                _currGroups = JsonConvert.DeserializeObject<string[]>(groups).ToList();

            }
        }

        // True when at least one stored group id appears in the message's group list.
        private  bool IsInGroup(string[] groups)
            => groups != null && _currGroups.Any(g => groups.Contains(g));


        void createNotification(string title, string desc, string channel, int idNotification = 0, Dictionary<string, string> extraData = null)
        {
            var messageBody = desc;

            // A blank channel falls back to the channel id "default".
            channel = string.IsNullOrWhiteSpace(channel) ? "default" : channel;

            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            var intent = new Intent(this, typeof(MainActivity));

            // Every payload entry becomes an intent extra so MainActivity can read it when the
            // notification is tapped.
            foreach (var data in extraData)
            {
                intent.PutExtra(data.Key, data.Value);
            }

            // Without an explicit route, the activity is told to open the notification screen.
            if (!extraData.ContainsKey("routeTo"))
            {
                intent.PutExtra("routeTo", "notification");
            }
            intent.SetAction(Intent.ActionMain);
            intent.AddCategory(Intent.CategoryLauncher);
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop);
            var builder = new NotificationCompat.Builder(this);

            // Request code 0 with UpdateCurrent reuses one PendingIntent, so its extras are
            // replaced by those of the newest notification.
            builder.SetContentIntent(PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent))
           .SetColor(ContextCompat.GetColor(this, Resource.Color.primaryColor))
         .SetSmallIcon(Resource.Drawable.notification_icons)
         .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
         .SetAutoCancel(true)
         .SetTicker(messageBody)
         .SetContentTitle(title)
         .SetStyle(new NotificationCompat.BigTextStyle().BigText(messageBody))
         .SetChannelId(channel)
                .SetContentText(messageBody);

            var notification = builder.Build();

            // From API 26 a notification channel must exist; creating it with an existing id keeps
            // that channel, and the title is used as the channel's name.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
            {
                var notificationChannel = new NotificationChannel(channel, title, NotificationImportance.High);
                notificationManager.CreateNotificationChannel(notificationChannel);
            }

            // The caller passes id 0, so each new notification replaces the previously shown one.
            notificationManager.Notify(idNotification, notification);
        }
    }
}
