// Stands in for Android.App: the application, activities with their lifecycle and back stack (ActivityThread),
// dialogs, framework fragments, notifications and the manifest attributes.
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { public bool UsesCleartextTraffic { get; set; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { public bool Exported { get; set; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public class Application : ContextWrapper
    {
        static Application current;
        readonly List<IActivityLifecycleCallbacks> callbacks = new();
        public Application() : base(null) { current = this; }
        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(null) { current = this; }
        public static Context Context => current ?? new Application();
        internal static Application Current => current ?? new Application();
        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public virtual void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Add(callback); }
        public virtual void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Remove(callback); }
        internal void Dispatch(Action<IActivityLifecycleCallbacks> call) { IActivityLifecycleCallbacks[] cs; lock (callbacks) cs = callbacks.ToArray(); foreach (var c in cs) call(c); }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }

    public class Activity : ContextWrapper
    {
        Resources.Theme theme;
        FragmentManager fragmentManager;
        internal int state; // 0 new, 1 created, 2 started, 3 resumed, 4 paused, 5 stopped, 6 destroyed
        internal Activity caller;
        internal int requestCode = -1;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        public Activity() : base(null) { Window = new Window(this); }
        public Application Application => Application.Current;
        public virtual Intent Intent { get; set; }
        public virtual Window Window { get; }
        public virtual View CurrentFocus => Window.focus;
        public virtual FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);
        public override Resources.Theme Theme { get { lock (Window) { if (theme == null) { theme = Resources.NewTheme(); theme.styles.AddRange(Application.Theme.styles); } return theme; } } }
        public override void SetTheme(int resid) => Theme.ApplyStyle(resid, true);
        public virtual void SetContentView(int layoutResID) { Window.decor.RemoveAllViews(); LayoutInflater.From(this).Inflate(layoutResID, Window.decor, true); }
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public virtual View FindViewById(int id) => Window.decor.Find(id);
        public void RunOnUiThread(Action action) { var l = Looper.MainLooper; if (l.IsCurrentThread) action(); else l.Post(action, 0); }
        public override void StartActivity(Intent intent) => ActivityThread.Start(this, intent, -1);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => ActivityThread.Start(this, intent, requestCode);
        public void SetResult(Result resultCode, Intent data) { this.resultCode = resultCode; resultData = data; }
        public virtual void Finish() => ActivityThread.Finish(this);
        public virtual void OnBackPressed() => Finish();

        protected virtual void OnCreate(Bundle savedInstanceState) => Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Application.Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnResume() => Application.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Application.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Application.Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Application.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnSaveInstanceState(Bundle outState) => Application.Dispatch(c => c.OnActivitySaveInstanceState(this, outState));
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        // Lifecycle steps, driven by ActivityThread on the UI thread.
        internal void PerformCreate() { state = 1; OnCreate(null); }
        internal void PerformStart() { state = 2; OnStart(); }
        internal virtual void PerformResume() { state = 3; OnResume(); }
        internal void PerformPause() { state = 4; OnPause(); }
        /// <summary>
        /// The saved Bundle is discarded and PerformCreate passes null, so OnCreate never gets
        /// saved state back and OnRestoreInstanceState is never called, unlike an activity that
        /// Android recreates.
        /// </summary>
        internal void PerformStop(bool save) { state = 5; OnStop(); if (save) OnSaveInstanceState(new Bundle()); }
        internal void PerformDestroy() { state = 6; OnDestroy(); }
        internal void PerformResult(int request, Result result, Intent data) => OnActivityResult(request, result, data);
    }

    // The activity stack: creates declared activities, runs their lifecycle, finishes them and delivers results.
    internal static class ActivityThread
    {
        internal static readonly List<Activity> Stack = new();
        internal static Activity Top { get { lock (Stack) return Stack.LastOrDefault(); } }

        // Declared with [Activity] or by an <activity android:name="…ClassName"> entry of the manifest.
        internal static bool Declared(Type t) => t.GetCustomAttribute<ActivityAttribute>() != null
            || PackageManager.Manifest?.Descendants("activity").Any(e => ((string)e.Attribute(XName.Get("name", "http://schemas.android.com/apk/res/android")))?.Split('.')[^1] == t.Name) == true;

        internal static void Start(Activity from, Intent intent, int requestCode)
        {
            var t = intent.component;
            // Android throws ActivityNotFoundException with this message; the stub throws
            // InvalidOperationException, so code catching the Android type won't catch it.
            if (t != null && !Declared(t)) throw new InvalidOperationException($"Unable to find explicit activity class {t.FullName}; have you declared this activity in your AndroidManifest.xml?");
            Looper.MainLooper.Post(() => Launch(from, intent, requestCode), 0);
        }

        static void Launch(Activity from, Intent intent, int requestCode)
        {
            var t = intent.component;
            if (t == null)
            {
                // An implicit intent starts nothing here: a view intent with data is only recorded
                // and any other is dropped silently, where Android starts a matching app or throws
                // ActivityNotFoundException.
                if (intent.Action == Intent.ActionView && intent.Data != null) lock (Overlays.Browsed) Overlays.Browsed.Add(intent.Data.ToString());
                return;
            }
            var a = (Activity)Activator.CreateInstance(t);
            a.Intent = intent; a.caller = from; a.requestCode = requestCode;
            var theme = t.GetCustomAttribute<ActivityAttribute>()?.Theme;
            if (theme != null && ResTable.Id("style", theme.Replace("@style/", "")) is int id && id != 0) a.SetTheme(id);
            var prev = Top;
            prev?.PerformPause();
            lock (Stack) Stack.Add(a);
            a.PerformCreate(); a.PerformStart(); a.PerformResume();
            if (prev == null) return;
            prev.PerformStop(true);
            if (prev.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) Remove(prev);
        }

        internal static void Finish(Activity a) => Looper.MainLooper.Post(() => Remove(a), 0);

        static void Remove(Activity a)
        {
            bool top;
            lock (Stack) { if (!Stack.Contains(a)) return; top = a == Stack[^1]; Stack.Remove(a); }
            if (top)
            {
                if (a.state == 3) a.PerformPause();
                if (a.requestCode >= 0 && a.caller != null) a.caller.PerformResult(a.requestCode, a.resultCode, a.resultData);
                var next = Top;
                if (next != null) { if (next.state == 5) next.PerformStart(); next.PerformResume(); }
            }
            if (a.state < 5) a.PerformStop(false);
            a.PerformDestroy();
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal readonly Context context;
        internal string title, message;
        internal View view;
        internal bool cancelable = true;
        internal readonly SortedDictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> buttons = new();
        public Dialog(Context context) { this.context = context; }
        public bool IsShowing { get; private set; }
        /// <summary>
        /// Nothing is drawn; showing only records the dialog as open.
        /// </summary>
        public virtual void Show() { lock (Overlays.Dialogs) if (!IsShowing) { IsShowing = true; Overlays.Dialogs.Add(this); } }
        public virtual void Dismiss() { lock (Overlays.Dialogs) { IsShowing = false; Overlays.Dialogs.Remove(this); } }
        public virtual void SetCancelable(bool flag) { cancelable = flag; }
        public virtual void SetTitle(string title) { this.title = title; }
        // A button press: its handler runs, then the dialog closes, as AlertDialog does.
        internal void Press(DialogButtonType which)
        {
            if (buttons.TryGetValue((int)which, out var b)) b.handler?.Invoke(this, new DialogClickEventArgs((int)which));
            Dismiss();
        }
    }

    public class AlertDialog : Dialog
    {
        internal AlertDialog(Context context) : base(context) { }
        public void SetMessage(string message) { this.message = message; }
        public void SetView(View view) { this.view = view; }
        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler) { buttons[whichButton] = (text, handler); }
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Positive, text, handler);
        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Negative, text, handler);

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog d;
            public Builder(Context context) : this(context, 0) { }
            /// <summary>
            /// The theme id is ignored; Android applies it to the dialog.
            /// </summary>
            public Builder(Context context, int themeResId) { d = new AlertDialog(context); }
            public virtual AlertDialog Create() => d;
            public virtual AlertDialog Show() { d.Show(); return d; }
            public virtual Builder SetTitle(string title) { d.SetTitle(title); return this; }
            public virtual Builder SetTitle(int titleId) { d.SetTitle(d.context.GetString(titleId)); return this; }
            public virtual Builder SetMessage(string message) { d.SetMessage(message); return this; }
            public virtual Builder SetView(View view) { d.SetView(view); return this; }
            public virtual Builder SetCancelable(bool cancelable) { d.SetCancelable(cancelable); return this; }
            public virtual Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { d.SetButton((int)DialogButtonType.Positive, text, handler); return this; }
            public virtual Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { d.SetButton((int)DialogButtonType.Negative, text, handler); return this; }
            public virtual Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { d.SetButton((int)DialogButtonType.Neutral, text, handler); return this; }
        }
    }

    // Framework fragments (only the map uses them): kept by tag, attached when the transaction runs.
    public class Fragment : Java.Lang.Object
    {
        internal string tag;
        internal int containerId;
        public Activity Activity { get; internal set; }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly Activity activity;
        internal readonly List<Fragment> added = new();
        internal FragmentManager(Activity activity) { this.activity = activity; }
        public virtual Fragment FindFragmentByTag(string tag) => added.LastOrDefault(f => f.tag == tag);
        public virtual FragmentTransaction BeginTransaction() => new(this);
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager fm;
        readonly List<Fragment> ops = new();
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }
        public virtual FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { fragment.containerId = containerViewId; fragment.tag = tag; ops.Add(fragment); return this; }
        public virtual int Commit()
        {
            Looper.MainLooper.Post(() =>
            {
                foreach (var f in ops)
                {
                    f.Activity = fm.activity; fm.added.Add(f);
                    // A missing or non-group container leaves the fragment added without a view;
                    // Android throws IllegalArgumentException when no view has the container id.
                    if (fm.activity.FindViewById(f.containerId) is ViewGroup c && f.OnCreateView(LayoutInflater.From(fm.activity), c, null) is View v) c.AddView(v);
                }
            }, 0);
            // Always 0 here; Android returns the back-stack identifier or a negative number.
            return 0;
        }
    }

    public sealed class Notification : Java.Lang.Object
    {
        internal string channelId, title, text;
        public class Builder : Java.Lang.Object
        {
            readonly Notification n = new();
            public Builder(Context context, string channelId) { n.channelId = channelId; }
            public virtual Builder SetChannelId(string channelId) { n.channelId = channelId; return this; }
            public virtual Builder SetContentTitle(string title) { n.title = title; return this; }
            public virtual Builder SetContentText(string text) { n.text = text; return this; }
            public virtual Notification Build() => n;
        }
    }

    public enum NotificationImportance { Default = 3, High = 4 }
    public enum NotificationVisibility { Private = 0, Public = 1 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public bool Vibration { get; private set; }
        public void EnableVibration(bool vibration) { Vibration = vibration; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal readonly Dictionary<string, NotificationChannel> channels = new();
        internal NotificationManager() { }
        // A channel that already exists is kept as first created, as on Android.
        public void CreateNotificationChannel(NotificationChannel channel) { lock (channels) channels.TryAdd(channel.Id, channel); }
    }

    public class ActivityManager : Java.Lang.Object
    {
        internal ActivityManager() { }
        /// <summary>
        /// Always empty here; Android lists at least the caller's own running services.
        /// </summary>
        public virtual IList<RunningServiceInfo> GetRunningServices(int maxNum) => new List<RunningServiceInfo>();
        public class RunningServiceInfo : Java.Lang.Object { public ComponentName Service { get; set; } }
    }
}
