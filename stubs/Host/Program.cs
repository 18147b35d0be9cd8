// Stands in for the phone's launcher, screen and touch: starts the app as Android does on one UI thread (the Looper),
// then runs commands (script file or stdin, one a line) and prints the screen after each. See README "Start".
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Firebase.Messaging;
using Google.Android.Material.BottomNavigation;
using Google.Android.Material.Navigation;

static class Program
{
    static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
    static Looper ui;

    static void Main(string[] args)
    {
        string data = null, script = null, push = null;
        var prefs = new List<string>();
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--data": data = args[++i]; break;
                case "--pref": prefs.Add(args[++i]); break;
                case "--wifi-off": Android.Net.Wifi.WifiManager.enabled = false; break;
                case "--mobile-data": Android.Net.Wifi.WifiManager.enabled = false; Android.Net.ConnectivityManager.mobileData = true; break;
                case "--ssid": Android.Net.Wifi.WifiManager.ssids.Add(args[++i]); break;
                case "--deny": PackageManager.Denied.Add(args[++i].Contains('.') ? args[i] : "android.permission." + args[i]); break;
                case "--location":
                    var ll = args[++i].Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    Android.Locations.LocationManager.last = new Android.Locations.Location("gps") { Latitude = ll[0], Longitude = ll[1] };
                    break;
                case "--push-channel": push = args[++i]; break;
                default: script = args[i].StartsWith("--") ? throw new ArgumentException("unknown option " + args[i]) : args[i]; break;
            }
        // The data folder is the app's files folder (MyDocuments) and holds shared_prefs; the app's console goes to stderr (logcat).
        data = Path.GetFullPath(data ?? Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N")[..8]));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("HOME", data);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", data);
        Console.SetOut(Console.Error);
        var defaults = Android.Content.SharedPreferences.Get(ContextImpl.App.PackageName + "_preferences").Edit();
        foreach (var p in prefs)
        {
            var (k, v) = (p[..p.IndexOf('=')], p[(p.IndexOf('=') + 1)..]);
            if (int.TryParse(v, out var n)) defaults.PutInt(k, n); else if (bool.TryParse(v, out var b)) defaults.PutBoolean(k, b); else defaults.PutString(k, v);
        }
        defaults.Commit();

        AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);
        Looper.PrepareMainLooper();
        ui = Looper.MyLooper();
        ui.Post(Start, 0);
        new Thread(() => Commands(script == null ? Console.In : new StreamReader(script))) { IsBackground = true }.Start();
        if (push != null) new Thread(() => Fcm.Channel(push)) { IsBackground = true }.Start();
        try { Looper.Loop(); } catch (Exception e) { Crash(e); }
    }

    // As Android: the [Application] class from its (IntPtr, JniHandleOwnership) constructor, OnCreate, then the launcher activity.
    static void Start()
    {
        var types = Assembly.Load("LantaTec").GetTypes();
        var a = (Application)Activator.CreateInstance(types.First(t => t.GetCustomAttribute<ApplicationAttribute>() != null),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer }, null);
        a.OnCreate();
        a.StartActivity(new Intent(a, types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)));
        Fcm.Start(types);
    }

    static void Crash(Exception e)
    {
        Console.Error.WriteLine(e);
        lock (Out) Out.Write($"! crash: {e?.GetType().Name}: {e?.Message}\n==\n");
        Environment.Exit(1);
    }

    static void Commands(TextReader input)
    {
        Settle();
        Out.Write(Ui(Screen));
        for (string line; (line = input.ReadLine()?.Trim()) != null && line != "quit";)
        {
            if (line == "" || line.StartsWith('#')) continue;
            string err = null;
            try { Run(line); } catch (Bad e) { err = "! " + e.Message + "\n"; } catch (Exception e) { Crash(e); }
            Settle();
            Out.Write(err + Ui(Screen));
        }
        Environment.Exit(0);
    }

    // Runs f on the UI thread and waits for it.
    static T Ui<T>(Func<T> f)
    {
        T r = default; Exception ex = null;
        using var done = new ManualResetEventSlim();
        ui.Post(() => { try { r = f(); } catch (Exception e) { ex = e; } finally { done.Set(); } }, 0);
        done.Wait();
        return ex == null ? r : throw ex;
    }

    // Waits until the UI thread has had nothing due within 100 ms for 100 ms (at most 10 s).
    static void Settle()
    {
        var sw = Stopwatch.StartNew();
        for (int quiet = 0; quiet < 5 && sw.ElapsedMilliseconds < 10000;) { Thread.Sleep(20); quiet = ui.Idle(100) ? quiet + 1 : 0; }
    }

    static void Run(string line)
    {
        var w = line.Split(' ');
        string Arg(int i) => w.Length > i ? w[i] : throw new Bad("missing argument");
        string Rest(int i) => string.Join(' ', w.Skip(i));
        switch (w[0])
        {
            case "screen": return;
            case "wait": Thread.Sleep(Int(Arg(1))); return;
            case "js": Js(Arg(1), Rest(2)); return;
            case "push":
                if (Fcm.service == null) throw new Bad("the app has no messaging service");
                var d = new Dictionary<string, string>(); string key = null;
                foreach (var t in w.Skip(1).Where(t => t != ""))
                    if (t.IndexOf('=') > 0) d[key = t[..t.IndexOf('=')]] = t[(t.IndexOf('=') + 1)..];
                    else if (key != null) d[key] += " " + t;
                Fcm.Deliver(d);
                return;
        }
        Ui(() =>
        {
            var dlg = Front();
            var top = ActivityThread.Top;
            var root = dlg != null ? dlg.view : top?.Window.decor;
            View Find(string name, View r = null)
            {
                if (name == "-") return Visible(r ?? root).OfType<EditText>().FirstOrDefault() ?? throw new Bad("no visible text field");
                int id = ResTable.Id("id", name);
                return id == 0 ? throw new Bad("unknown id " + name) : Visible(r ?? root).FirstOrDefault(v => v.Id == id) ?? throw new Bad("no visible " + name);
            }
            // A finger on a disabled view does nothing.
            View Touch(string name, View r = null) { var v = Find(name, r); return v.Enabled ? v : throw new Bad("disabled " + name); }
            switch (w[0])
            {
                case "tap": Touch(Arg(1)).PerformClick(); break;
                case "longtap": Touch(Arg(1)).PerformLongClick(); break;
                case "pull": (Find(Arg(1)) as AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout ?? throw new Bad(w[1] + " is not a pull-to-refresh layout")).Pull(); break;
                case "check": (Touch(Arg(1)) as CompoundButton ?? throw new Bad(w[1] + " is not a compound button")).PerformClick(); break;
                case "type": // a trailing \n presses the keyboard's Done
                    var tv = Find(Arg(1)) as TextView ?? throw new Bad(w[1] + " takes no text");
                    var text = Rest(2);
                    tv.RequestFocus();
                    tv.Text = text.EndsWith("\\n") ? text[..^2] : text;
                    if (text.EndsWith("\\n")) tv.OnEditorAction(Android.Views.InputMethods.ImeAction.Done);
                    break;
                case "tab":
                    (Visible(root).OfType<NavigationBarView>().FirstOrDefault() ?? throw new Bad("no navigation bar")).SelectedItemId = ResTable.Id("id", Arg(1));
                    break;
                case "menu":
                    int mid = ResTable.Id("id", Arg(1));
                    var nav = Visible(root).OfType<NavigationView>().FirstOrDefault(n => n.menu.FindItem(mid) != null) ?? throw new Bad("no menu with " + w[1]);
                    nav.Select(nav.menu.FindItem(mid));
                    break;
                case "row":
                    var list = Find(Arg(1)) as ViewGroup ?? throw new Bad(w[1] + " is not a list");
                    int n = Int(Arg(2));
                    var row = list.GetChildAt(n) ?? throw new Bad("no row " + n);
                    // When the row goes to an AdapterView's item click, the child index n is
                    // passed as both position and id; a real tap on an Android AdapterView passes
                    // the adapter's GetItemId for that position as the id, which differs wherever
                    // item ids are not positions.
                    if (w.Length > 3) Touch(w[3], row).PerformClick();
                    else if (row.HasOnClickListeners || list is not AdapterView av) row.PerformClick(); // a clickable row takes the touch
                    else av.PerformItemClick(row, n, n);
                    break;
                case "dialog":
                    if (dlg == null) throw new Bad("no dialog");
                    var which = Arg(1) switch { "positive" => DialogButtonType.Positive, "negative" => DialogButtonType.Negative, "neutral" => DialogButtonType.Neutral, _ => (DialogButtonType)0 };
                    if (!dlg.buttons.ContainsKey((int)which)) throw new Bad("the dialog has no " + Rest(1));
                    dlg.Press(which);
                    break;
                case "start": // an intent to one of the app's activities, sent from the front activity
                    var at = Assembly.Load("LantaTec").GetTypes().FirstOrDefault(t => t.Name == Arg(1) && t.IsSubclassOf(typeof(Android.App.Activity))) ?? throw new Bad("no activity " + w[1]);
                    (top ?? throw new Bad("no activity in front")).StartActivity(new Intent(top, at));
                    break;
                case "back": // a dialog in front takes the key
                    if (dlg == null) top?.OnBackPressed(); else if (dlg.cancelable) dlg.Dismiss();
                    break;
                default: throw new Bad("unknown command " + w[0]);
            }
            return 0;
        });
    }

    static int Int(string s) => int.TryParse(s, out var n) ? n : throw new Bad("not a number: " + s);
    static Dialog Front() { lock (Overlays.Dialogs) return Overlays.Dialogs.LastOrDefault(); }

    /// <summary>
    /// Children are walked last-first here only under a FrameLayout; Android's ViewGroup offers a
    /// touch to the children of every ViewGroup starting from the last one drawn, so in other
    /// layouts the earlier child comes first here.
    /// </summary>
    static IEnumerable<View> Visible(View v)
    {
        if (v == null || v.Visibility != ViewStates.Visible) yield break;
        yield return v;
        // A FrameLayout draws its children over each other, the last on top; a touch reaches the front one first.
        if (v is ViewGroup g) foreach (var c in g is FrameLayout ? g.children.AsEnumerable().Reverse().ToArray() : g.children.ToArray()) foreach (var x in Visible(c)) yield return x;
    }

    // The page's script calling a method of the object given to AddJavascriptInterface; the bridge runs off the UI thread.
    static void Js(string method, string rest)
    {
        var wv = Ui(() => Visible(ActivityThread.Top?.Window.decor).OfType<Android.Webkit.WebView>().FirstOrDefault(x => x.scripts.Count > 0)) ?? throw new Bad("no web view with a script interface");
        var (o, m) = wv.scripts.Values.SelectMany(o => o.GetType().GetMethods().Select(m => (o, m))).FirstOrDefault(x => x.m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method
            || x.m.Name == method && x.m.GetCustomAttribute<Android.Webkit.JavascriptInterfaceAttribute>() != null);
        if (m == null) throw new Bad("no script method " + method);
        var ps = m.GetParameters();
        var a = ps.Length == 0 ? Array.Empty<string>() : rest.Split(' ', ps.Length);
        Task.Run(() => m.Invoke(o, ps.Select((p, i) => Convert.ChangeType(i < a.Length ? a[i] : null, p.ParameterType)).ToArray())).Wait();
    }

    // The screen: front activity, its visible views by depth (id-less plain layouts folded), dialogs, messages, browser.
    static string Screen()
    {
        var sb = new StringBuilder();
        var top = ActivityThread.Top;
        sb.Append("activity ").Append(top?.GetType().Name ?? "-").Append('\n');
        if (top != null) foreach (var c in top.Window.decor.children) Print(sb, c, 1, false);
        lock (Overlays.Dialogs)
            foreach (var d in Overlays.Dialogs)
            {
                sb.Append("dialog").Append(d.title == null ? "" : " " + Q(d.title)).Append('\n');
                if (d.message != null) sb.Append("  message ").Append(Q(d.message)).Append('\n');
                if (d.view != null) Print(sb, d.view, 1, false);
                foreach (var b in d.buttons) sb.Append($"  button {((DialogButtonType)b.Key).ToString().ToLowerInvariant()} {Q(b.Value.text)}\n");
            }
        lock (Overlays.Messages) { foreach (var m in Overlays.Messages) sb.Append(m).Append('\n'); Overlays.Messages.Clear(); }
        lock (Overlays.Browsed) { foreach (var u in Overlays.Browsed) sb.Append("browser: ").Append(u).Append('\n'); Overlays.Browsed.Clear(); }
        return sb.Append("==\n").ToString();
    }

    static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";

    static void Print(StringBuilder sb, View v, int depth, bool row)
    {
        if (v.Visibility != ViewStates.Visible) return;
        if (row || v.Id > 0 || v is not ViewGroup || v is AdapterView || v.GetType().Namespace is not ("Android.Widget" or "AndroidX.ConstraintLayout.Widget"))
        {
            sb.Append(' ', depth++ * 2).Append(v.Id > 0 ? ResTable.Lookup(v.Id).name ?? "-" : "-").Append(' ').Append(v.GetType().Name);
            if (v is TextView t) sb.Append(' ').Append(Q(t.Text)).Append(t.Text == "" && t.Hint != null ? " hint=" + Q(t.Hint) : "");
            if (v is BottomNavigationItemView bi) sb.Append(' ').Append(Q(bi.item.title)).Append(bi.item.IsChecked ? " [checked]" : "");
            if (v is ImageView iv && iv.image != null) sb.Append(" image=").Append(iv.image);
            if (v is CompoundButton cb && cb.Checked) sb.Append(" [checked]");
            if (v is Android.Webkit.WebView wv) sb.Append(" url=").Append(wv.Url).Append(wv.Title == null ? "" : " title=" + Q(wv.Title));
            if (v.background?.ToString() is string bg && bg.StartsWith('#')) sb.Append(" bg=").Append(bg);
            sb.Append(v.Enabled ? "\n" : " [disabled]\n");
        }
        if (v is Android.Gms.Maps.MapView mv) foreach (var l in mv.map.Lines()) sb.Append(' ', depth * 2).Append(l).Append('\n');
        if (v is NavigationView nv) foreach (var i in nv.menu.items) sb.Append(' ', depth * 2).Append($"item {ResTable.Lookup(i.ItemId).name} {Q(i.title)}\n");
        if (v is ViewGroup g) foreach (var c in g.children.ToArray()) Print(sb, c, depth, v is RecyclerView or AdapterView);
    }
}

sealed class Bad(string message) : Exception(message) { }
