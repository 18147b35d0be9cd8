// Stands in for Firebase (Xamarin.Firebase.Messaging): app start-up, a push token made once per install, push messages.
using System.Reflection;
using System.Text.Json;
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

    // The phone's Firebase connection: the app's [Service] messaging service gets the install's new token and the pushes
    // (the host's `push` input, or the cloud stand-in's push channel: "TOKEN t" once, then one JSON {from,title,body,data} a line).
    internal static class Fcm
    {
        internal static FirebaseMessagingService service;
        internal static void Start(Type[] appTypes)
        {
            var st = appTypes.FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && t.GetCustomAttribute<ServiceAttribute>() != null);
            if (st != null) service = (FirebaseMessagingService)Activator.CreateInstance(st);
            bool fresh = Application.Context.GetSharedPreferences("com.google.firebase.messaging", FileCreationMode.Private).GetString("token", null) == null;
            var tok = FirebaseMessaging.Instance.GetToken().Work;
            // As FCM, the new token reaches the service after the app's start work (called after the launcher is started).
            if (fresh && service != null) Android.OS.Looper.MainLooper.Post(() => tok.ContinueWith(t => service.OnNewToken(t.Result.ToString())), 0);
        }

        // Data keys, plus title/body for the notification part and from; the service runs off the UI thread.
        internal static void Deliver(Dictionary<string, string> d)
        {
            string Take(string k) { d.Remove(k, out var v); return v; }
            string from = Take("from") ?? "cloud", title = Take("title"), body = Take("body");
            var n = title == null && body == null ? null : new RemoteMessage.Notification(title, body);
            System.Threading.Tasks.Task.Run(() => service.OnMessageReceived(new RemoteMessage(from, d, n))).Wait();
        }

        internal static void Channel(string hostPort)
        {
            for (var hp = hostPort.Split(':'); ; Thread.Sleep(1000))
                try
                {
                    using var c = new System.Net.Sockets.TcpClient(hp[0], int.Parse(hp[1]));
                    c.GetStream().Write(System.Text.Encoding.UTF8.GetBytes("TOKEN " + FirebaseMessaging.Instance.GetToken().Work.Result + "\n"));
                    var r = new StreamReader(c.GetStream());
                    for (string l; (l = r.ReadLine()) != null;)
                    {
                        var j = JsonDocument.Parse(l).RootElement;
                        var d = j.TryGetProperty("data", out var dd) ? dd.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()) : new();
                        foreach (var k in new[] { "from", "title", "body" }) if (j.TryGetProperty(k, out var v)) d[k] = v.GetString();
                        if (service != null) Deliver(d);
                    }
                }
                catch (Exception e) { Console.Error.WriteLine("push channel: " + e.Message); }
        }
    }
}
