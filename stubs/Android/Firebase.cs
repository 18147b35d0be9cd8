// Stands in for Firebase (Xamarin.Firebase.Messaging): app start-up, a push token made once per install, push messages.
using Android.App;
using Android.Content;

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        static FirebaseApp app;
        FirebaseApp() { }
        public static FirebaseApp InitializeApp(Context context) => app ??= new FirebaseApp();
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        FirebaseMessaging() { }
        public static FirebaseMessaging Instance { get; } = new();
        // The token is made on first request and kept in the app's preferences, so it lasts for the install.
        public virtual Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.WorkTask(() =>
        {
            var prefs = Application.Context.GetSharedPreferences("com.google.firebase.messaging", FileCreationMode.Private);
            lock (Instance)
            {
                var token = prefs.GetString("token", null);
                if (token == null) prefs.Edit().PutString("token", token = Guid.NewGuid().ToString("N") + ":" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=')).Commit();
                return new Java.Lang.String(token);
            }
        });
    }

    public class FirebaseMessagingService : ContextWrapper
    {
        public FirebaseMessagingService() : base(null) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnNewToken(string token) { }
    }

    public sealed class RemoteMessage : Java.Lang.Object
    {
        readonly Notification notification;
        internal RemoteMessage(string from, IDictionary<string, string> data, Notification notification) { From = from; Data = data; this.notification = notification; }
        public string From { get; }
        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => notification;

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body) { Title = title; Body = body; }
            public virtual string Title { get; }
            public virtual string Body { get; }
        }
    }
}
