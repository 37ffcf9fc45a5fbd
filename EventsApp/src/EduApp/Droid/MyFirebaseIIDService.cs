/*
 * Receives Firebase instance ID token refresh events, logs the new token and passes it to the
 * notification service resolved from the shared default container.
 */
using Android.App;

using EventsApp.Core;
using Firebase.Iid;
using Nostromo;

namespace EduApp.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseIIDService : FirebaseInstanceIdService
    {
        public override void OnTokenRefresh()
        {

            var refreshedToken = FirebaseInstanceId.Instance.Token;

            System.Console.WriteLine("Refreshed token: " + refreshedToken);
            SendRegistrationToServer(refreshedToken);
        }

        void SendRegistrationToServer(string token)
        {
            // The service is resolved on each refresh, so whatever is registered in the default
            // container at that moment receives the token.
            var container = Container.Default;
            container.Resolve<INotificationService>().SetDeviceToken(token);
        }
    }
}
