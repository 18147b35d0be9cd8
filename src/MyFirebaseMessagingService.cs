/*
 * Receives push messages and token updates. On each message it logs the sender, reloads the
 * notification list through GlobalValues.getNotifications, and refreshes the notifications
 * fragment if it is attached to an activity. A new token is always cached and is sent to the
 * server only while the user is logged in with notifications enabled.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Firebase.Messaging;
using Google.Android.Material.Dialog;

namespace LantaTec
{
    [Service(Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public const string NOTIFICATION_CHANNEL = "it.ave.solbelio";
        const string TAG = "MyFirebaseMsgService";

        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Debug(TAG, "From: " + message.From);
            if (message.GetNotification() != null)
            {
                Log.Debug(TAG, "Notification Message Body: " + message.GetNotification().Body);
            }
            // Reloads the list for every message, whether or not it carries a notification part.
            GlobalValues.getNotifications();
            if (GlobalValues.notificationsFragment != null && GlobalValues.notificationsFragment.Activity!=null )
            {
                GlobalValues.notificationsFragment.setSource();
            }
        }

        public override void OnNewToken(string refreshedToken)
        {
            SendRegistrationToServer(refreshedToken);
        }

        void SendRegistrationToServer(string token)
        {
            // The token is cached even when it is not sent, so a later sendToken uses it without
            // asking Firebase again.
            GlobalValues.curToken = token;

            if (GlobalValues.loggedIn && GlobalValues.enableNotifications)
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                   GlobalValues.sendToken();
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            }
        }
    }
}
