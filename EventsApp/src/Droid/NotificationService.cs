/*
 * Keeps this device's Azure Notification Hub registration in step with the Firebase device token,
 * the signed-in user and the selected notification channel. The constructor combines those three
 * streams, samples them every two seconds and hands the latest triple to registerDevice.
 * registerDevice builds the tags, persists them and re-registers on a background task. New tokens
 * arrive through SetDeviceToken.
 */
using System;
using System.Threading.Tasks;
using EventsApp.Core;
using Android.App;
using WindowsAzure.Messaging;
using Firebase.Iid;
using Xamarin.Forms;
using Android.Util;
using AppCore.Interfaces;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using Nostromo;
using AndroidHUD;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Hubs;
using Newtonsoft.Json;
using static AppCore.IAppCoreContextExtensions;

[assembly: Xamarin.Forms.Dependency(typeof(EventsApp.Droid.NotificationService))]
namespace EventsApp.Droid
{
  [Nostromo.Dependency]
  public class NotificationService : INotificationService
  {
    IPersistenceAppModule _persistence;
    IPersistenceAppModule Persistence
    {
      get
      {
        // Resolved on first use from the app's main context, not at construction.
        return _persistence ?? (_persistence = App.MainContext.ResolveModule<IPersistenceAppModule>());
      }
    }
    NotificationHub Hub { get; set; }
    BehaviorSubject<string> obsDeviceToken { get; set; }

    readonly string _stringConnection = Globals.HubListenSharedAccessSignature;

    public string[] Tags
    {
      get
      {
        return _tags;
      }
    }

    string[] _tags;

    public NotificationService()
    {
      Hub = new NotificationHub(Globals.HubName, _stringConnection, Android.App.Application.Context);
      // Starts with the current Firebase token, or an empty string when none is available yet.
      obsDeviceToken = new BehaviorSubject<string>(FirebaseInstanceId.Instance?.Token ?? "");

      // CombineLatest emits nothing until the token, the user identity and the channel have each
      // produced a value; after that, any change yields a new triple. Sample then passes on at
      // most the newest triple per two-second window, and nothing for a window with no change.
      obsDeviceToken
        .DistinctUntilChanged()
        .CombineLatest(
          App.MainContext.OnPropertyChanged(m => m.UserIdentity)
            .Do(u => System.Console.WriteLine($"UserIdentity: {u?.UserIdentifier}"))
            .Select(id => id)
          .DistinctUntilChanged(),
          App.MainContext.OnItemChanged("AppPages.NotificationChannel").Select(c => c as string).DistinctUntilChanged(),
          (dToken, userId, channel) => Tuple.Create(dToken, userId, channel))
        .Sample(TimeSpan.FromMilliseconds(2000))
        .Subscribe(t => {
          registerDevice(t.Item1, t.Item2, t.Item3);
        });
    }

    private string[] _lastSentTags = new string[] { };
    private string _lastSentDeviceT;

    public const String UserIdKeyPersistance = "notificationFilterUserId";
    public const String UserGroupsKeyPersistance = "notificationFilterUserGroup";
    public const String LanguageKeyPersistance = "notificationFilterLanguage";

    public const String DeviceTokenKey = "deviceTokenKey";

    /// <summary>
    /// Each registration unregisters first. With a token and a signed-in user it registers with user, channel
    /// and group tags; with only a token it registers with no tags; with no token it only
    /// unregisters.
    /// </summary>
    private object registerDevice(string dToken, IUserIdentity userId, string channel)
    {

      if (dToken != null && userId != null && channel != null && !string.IsNullOrEmpty(userId.UserIdentifier))
      {
        // Claims that start with g_, in any letter case, become group tags unchanged. For example,
        // user 42, channel it and claims g_Admins and x give the tags user_42, channel_it and
        // g_Admins.
        var userGroups = userId.GetClaims().Where(c => c.StartsWith("g_", StringComparison.InvariantCultureIgnoreCase)).ToArray();
        var userIdTag = $"user_{userId.UserIdentifier}";
        var languageTag = $"channel_{channel}";
        // The tags are also persisted under the filter keys, with the groups stored as a JSON
        // array.
        Persistence.Set(NotificationService.LanguageKeyPersistance, languageTag);
        Persistence.Set(NotificationService.UserIdKeyPersistance, userIdTag);
        Persistence.Set(NotificationService.UserGroupsKeyPersistance, JsonConvert.SerializeObject(userGroups));
        var tags = (new[] { userIdTag, languageTag }).Concat(userGroups).ToArray();
        RegisterForRemoteNotificationsWithTags(tags);
      }
      else if (dToken != null)
      {
        RegisterForRemoteNotificationsWithTags(new string[] { });
      }
      else
      {
        UnRegisterForRemote();
      }
      return null;
    }


    public void RegisterForRemoteNotificationsWithTags(params string[] tags)
    {
      // Returns early when this same array instance was last registered for the current token. A
      // new array with equal contents still re-registers.
      if (_lastSentTags == tags && (_lastSentDeviceT?.ToString() ?? "") == (obsDeviceToken.Value?.ToString() ?? "")) { return; }

      _tags = tags;

      // Runs on a thread-pool task so the hub calls stay off the caller's thread. A failure to
      // unregister is only logged, and registration still goes ahead.
      Task.Run(() =>
      {
        try
        {
          Hub.Unregister();
        }
        catch (Exception exc)
        {
          System.Console.WriteLine(exc.Message);
        }

        try
        {
          var reg = Hub.Register(obsDeviceToken.Value, tags);

          _lastSentTags = tags;
          _lastSentDeviceT = obsDeviceToken.Value;

          System.Console.WriteLine($"Device registered with deviceToken: {obsDeviceToken.Value}");
          if (tags?.Any() == true) { System.Console.WriteLine($"with tags: {Tags.Aggregate((t1, t2) => $"{t1}, {t2}")}"); }
        }
        catch (Exception exc)
        {
          System.Console.WriteLine(exc.Message);
          // Clearing the remembered tags and token lets the next call register again instead of
          // returning early.
          _lastSentTags = null;
          _lastSentDeviceT = "";
        }
      });
    }

    public void SetDeviceToken(object token)
    {
      // The constructor's pipeline drops repeated identical tokens through DistinctUntilChanged.
      obsDeviceToken.OnNext(token.ToString());
    }

    public void UnRegisterForRemote()
    {
      Task.Run(() =>
      {
        try
        {
          Hub.Unregister();
        }
        catch (Exception exc)
        {
          System.Console.WriteLine(exc.Message);
        }
      });
    }
  }
}
