// Stands in for Android.Content and Android.Content.PM: contexts, intents, shared preferences kept in files, the package manager.
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity", ConnectivityService = "connectivity", InputMethodService = "input_method",
            LocationService = "location", NotificationService = "notification", WifiService = "wifi";
        public abstract ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode);
        public abstract Java.Lang.Object GetSystemService(string name);
        public abstract void SetTheme(int resid);
        public abstract void StartActivity(Intent intent);
        public abstract AssetManager Assets { get; }
        public abstract ContentResolver ContentResolver { get; }
        public abstract Context ApplicationContext { get; }
        public abstract PackageManager PackageManager { get; }
        public abstract Resources Resources { get; }
        public abstract Resources.Theme Theme { get; }
        public abstract string PackageName { get; }
        public string GetString(int resId) => Resources.GetString(resId);
    }

    // The app-wide context behind every wrapper (Android's ContextImpl): services, preferences, resources, assets.
    internal sealed class ContextImpl : Context
    {
        internal static readonly ContextImpl App = new();
        static readonly Dictionary<string, Java.Lang.Object> services = new();
        Resources.Theme theme;
        public override ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);
        public override Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (services.TryGetValue(name, out var s)) return s;
                s = name switch
                {
                    ActivityService => new ActivityManager(), ConnectivityService => new Android.Net.ConnectivityManager(),
                    InputMethodService => new Android.Views.InputMethods.InputMethodManager(), LocationService => new Android.Locations.LocationManager(),
                    NotificationService => new NotificationManager(), WifiService => new Android.Net.Wifi.WifiManager(), _ => null
                };
                if (s != null) services[name] = s;
                return s;
            }
        }
        public override void SetTheme(int resid) => Theme.ApplyStyle(resid, true);
        public override void StartActivity(Intent intent) => ActivityThread.Start(null, intent, -1);
        public override AssetManager Assets { get; } = new AssetManager();
        public override ContentResolver ContentResolver { get; } = new ContentResolver();
        public override Context ApplicationContext => Application.Context;
        public override PackageManager PackageManager { get; } = new PackageManager();
        public override Resources Resources => Resources.App;
        public override Resources.Theme Theme => theme ??= Resources.NewTheme();
        /// <summary>
        /// Without a readable manifest or its package attribute, this stub returns a fixed name,
        /// whereas Android always reports the installed package's own name.
        /// </summary>
        public override string PackageName => PackageManager.Manifest?.Root?.Attribute("package")?.Value ?? "lantatec";
    }

    public class ContextWrapper : Context
    {
        Context baseContext;
        public ContextWrapper(Context @base) { baseContext = @base; }
        /// <summary>
        /// A wrapper made with a null base falls back to the app-wide context in this stub, whereas
        /// Android's ContextWrapper would throw on any call through the missing base.
        /// </summary>
        public virtual Context BaseContext => baseContext ?? ContextImpl.App;
        public override ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => BaseContext.GetSharedPreferences(name, mode);
        public override Java.Lang.Object GetSystemService(string name) => BaseContext.GetSystemService(name);
        public override void SetTheme(int resid) => BaseContext.SetTheme(resid);
        public override void StartActivity(Intent intent) => BaseContext.StartActivity(intent);
        public override AssetManager Assets => BaseContext.Assets;
        public override ContentResolver ContentResolver => BaseContext.ContentResolver;
        public override Context ApplicationContext => BaseContext.ApplicationContext;
        public override PackageManager PackageManager => BaseContext.PackageManager;
        public override Resources Resources => BaseContext.Resources;
        public override Resources.Theme Theme => BaseContext.Theme;
        public override string PackageName => BaseContext.PackageName;
    }

    public class ContentResolver : Java.Lang.Object { internal ContentResolver() { } }
    public class ClipboardManager : Java.Lang.Object { }
    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
    }

    public enum FileCreationMode { Private = 0 }
    public enum DialogButtonType { Neutral = -3, Negative = -2, Positive = -1 }
    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW", ActionGetContent = "android.intent.action.GET_CONTENT",
            ActionChooser = "android.intent.action.CHOOSER", CategoryOpenable = "android.intent.category.OPENABLE";
        internal readonly Bundle extras = new();
        internal readonly List<string> categories = new();
        internal Type component;
        /// <summary>
        /// This stub ignores the packageContext argument, whereas Android takes the component's
        /// package name from it.
        /// </summary>
        public Intent(Context packageContext, Type type) { component = type; }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public virtual string Action { get; set; }
        public virtual Android.Net.Uri Data { get; set; }
        public static Intent CreateChooser(Intent target, string title) { var i = new Intent(ActionChooser); i.extras.map["android.intent.extra.INTENT"] = target; i.extras.map["android.intent.extra.TITLE"] = title; return i; }
        public virtual Intent AddCategory(string category) { categories.Add(category); return this; }
        Intent Put(string name, object value) { extras.map[name] = value; return this; }
        public virtual Intent PutExtra(string name, bool value) => Put(name, value);
        public virtual Intent PutExtra(string name, float value) => Put(name, value);
        public virtual Intent PutExtra(string name, int value) => Put(name, value);
        public virtual Intent PutExtra(string name, string value) => Put(name, value);
        T Get<T>(string name, T def) => extras.map.TryGetValue(name, out var v) && v is T t ? t : def;
        public virtual bool GetBooleanExtra(string name, bool defaultValue) => Get(name, defaultValue);
        public virtual float GetFloatExtra(string name, float defaultValue) => Get(name, defaultValue);
        public virtual int GetIntExtra(string name, int defaultValue) => Get(name, defaultValue);
        public virtual string GetStringExtra(string name) => Get<string>(name, null);
    }

    public interface ISharedPreferences : IDisposable
    {
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    // One file per name, <data folder>/shared_prefs/<name>.xml in Android's own format; the data folder is MyDocuments.
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> all = new();
        readonly Dictionary<string, object> values = new();
        readonly string file;

        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "shared_prefs");
        internal static SharedPreferences Get(string name) { lock (all) return all.TryGetValue(name, out var p) ? p : all[name] = new SharedPreferences(name); }
        // Forgets the loaded files, so the next Get reads them again (a new process).
        internal static void Reset() { lock (all) all.Clear(); }

        SharedPreferences(string name)
        {
            file = Path.Combine(Folder, name + ".xml");
            XDocument doc;
            try { doc = XDocument.Load(file); } catch (Exception ex) when (ex is IOException or System.Xml.XmlException) { return; }
            foreach (var e in doc.Root.Elements())
            {
                string k = (string)e.Attribute("name"), v = (string)e.Attribute("value");
                values[k] = e.Name.LocalName switch { "boolean" => bool.Parse(v), "int" => int.Parse(v), "long" => long.Parse(v), "float" => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture), _ => e.Value };
            }
        }

        T Read<T>(string key, T def)
        {
            lock (values)
            {
                if (!values.TryGetValue(key, out var v) || v == null) return def;
                if (v is T t) return t;
                // A stored value of another type is converted here, so a stored string "5" read
                // with GetInt gives 5 and a stored boolean read with GetString gives "true".
                // Android's SharedPreferences throws ClassCastException in both cases instead.
                return (T)Convert.ChangeType(v is bool b && typeof(T) == typeof(string) ? (b ? "true" : "false") : v, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        public bool GetBoolean(string key, bool defValue) => Read(key, defValue);
        public int GetInt(string key, int defValue) => Read(key, defValue);
        public string GetString(string key, string defValue) => Read(key, defValue);
        public ISharedPreferencesEditor Edit() => new Editor(this);

        internal void Apply(List<(string key, object value)> edits, bool clear)
        {
            lock (values)
            {
                if (clear) values.Clear();
                foreach (var (k, v) in edits) if (v == null) values.Remove(k); else values[k] = v;
                Directory.CreateDirectory(Folder);
                var root = new XElement("map", values.Select(kv => kv.Value is string s
                    ? new XElement("string", new XAttribute("name", kv.Key), s)
                    : new XElement(kv.Value switch { bool => "boolean", int => "int", long => "long", _ => "float" }, new XAttribute("name", kv.Key),
                        new XAttribute("value", Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant()))));
                new XDocument(root).Save(file + ".tmp");
                System.IO.File.Move(file + ".tmp", file, true);
            }
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly List<(string, object)> edits = new();
            bool clear;
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            ISharedPreferencesEditor Put(string key, object value) { lock (edits) edits.Add((key, value)); return this; }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            /// <summary>
            /// Commit writes the file at once and either returns true or lets the write's exception
            /// escape, whereas Android's commit returns false when the write fails.
            /// </summary>
            public bool Commit() { lock (edits) { prefs.Apply(edits, clear); edits.Clear(); clear = false; } return true; }
            /// <summary>
            /// This stub writes synchronously, whereas Android's apply updates memory at once and
            /// writes the file in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum ScreenOrientation { Portrait = 1 }
    public enum Permission { Denied = -1, Granted = 0 }
    [Flags] public enum PackageInfoFlags { Activities = 1 }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
    }

    // Reads the package name and version from Properties/AndroidManifest.xml next to the app. Runtime permissions are
    // granted once requested, unless the run denies them.
    public class PackageManager : Java.Lang.Object
    {
        static XDocument manifest;
        internal static readonly HashSet<string> Granted = new(), Denied = new();
        internal PackageManager() { }
        internal static XDocument Manifest
        {
            get
            {
                var f = Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml");
                return manifest ??= System.IO.File.Exists(f) ? XDocument.Load(f) : null;
            }
        }
        /// <summary>
        /// This stub gives the manifest's version for any package name and flags, or a fixed
        /// version when the manifest is absent. Android throws NameNotFoundException for a package
        /// that is not installed.
        /// </summary>
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            XNamespace a = "http://schemas.android.com/apk/res/android";
            return new PackageInfo { PackageName = packageName, VersionName = Manifest?.Root?.Attribute(a + "versionName")?.Value ?? "1.0" };
        }
        // Grants last across restarts, as Android keeps them (a file in the data folder); a denied permission stays denied.
        static string GrantFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".granted");
        static bool loaded;
        static void Load() { if (!loaded && System.IO.File.Exists(GrantFile)) Granted.UnionWith(System.IO.File.ReadAllLines(GrantFile)); loaded = true; }
        internal static Permission Grant(string p)
        {
            lock (Granted)
            {
                Load();
                if (Denied.Contains(p)) return Permission.Denied;
                if (Granted.Add(p)) System.IO.File.WriteAllLines(GrantFile, Granted);
                return Permission.Granted;
            }
        }
        /// <summary>
        /// This stub ignores packageName, whereas Android checks the permission for the named
        /// package.
        /// </summary>
        public virtual Permission CheckPermission(string permName, string packageName) { lock (Granted) { Load(); return Granted.Contains(permName) && !Denied.Contains(permName) ? Permission.Granted : Permission.Denied; } }
    }
}
