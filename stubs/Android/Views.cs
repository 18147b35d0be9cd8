// Stands in for Android.Views (views, view groups, menus, windows, the layout inflater that builds view trees from
// Resources/layout), Android.Views.Animations and Android.Views.InputMethods.
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views.Animations;
using Android.Widget;

namespace Android
{
    public sealed class Manifest : Java.Lang.Object
    {
        public sealed class Permission : Java.Lang.Object
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION", AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION",
                PostNotifications = "android.permission.POST_NOTIFICATIONS", ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE",
                ReadMediaImages = "android.permission.READ_MEDIA_IMAGES", ReadMediaVideo = "android.permission.READ_MEDIA_VIDEO",
                WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    public sealed class Resource : Java.Lang.Object
    {
        public sealed class Id : Java.Lang.Object { public const int Content = 0x01020002; }
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum SoftInput { AdjustNothing = 0x30 }
    [Flags] public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public interface IViewParent { }

    public class View : Java.Lang.Object
    {
        internal ViewGroup parent;
        internal Drawable background;
        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public virtual int Id { get; set; } = -1;
        public IViewParent Parent => parent;
        public virtual ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public virtual bool Selected { get; set; }
        public virtual Java.Lang.Object Tag { get; set; }
        public virtual ViewGroup.LayoutParams LayoutParameters { get; set; }
        public virtual IBinder WindowToken => Root is DecorView ? Binder.Token : null;
        public virtual bool HasOnClickListeners => Click != null || clickListener != null;
        public event EventHandler Click;
        public virtual void SetOnClickListener(IOnClickListener l) { clickListener = l; }
        public virtual void SetOnLongClickListener(IOnLongClickListener l) { longClickListener = l; }
        public virtual bool PerformClick()
        {
            if (!HasOnClickListeners) return false;
            Click?.Invoke(this, EventArgs.Empty);
            clickListener?.OnClick(this);
            return true;
        }
        public virtual bool PerformLongClick() => longClickListener?.OnLongClick(this) ?? false;
        public bool Post(Action action) { Looper.MainLooper.Post(action, 0); return true; }
        /// <summary>
        /// Always returns true, whether or not the view can take focus; Android returns false when
        /// the view cannot take focus.
        /// </summary>
        public bool RequestFocus() { if (Root is DecorView d) d.window.focus = this; return true; }
        /// <summary>
        /// Android sets a ColorDrawable; this stub stores a ResDrawable built from the color's
        /// string form.
        /// </summary>
        public virtual void SetBackgroundColor(Color color) { background = new ResDrawable(color.ToString()); }
        public virtual void SetBackgroundDrawable(Drawable background) { this.background = background; }
        public virtual void SetBackgroundResource(int resid) { background = resid == 0 ? null : Context.Resources.GetDrawable(resid); }
        /// <summary>
        /// Changes nothing on the view; only AnimationEnd fires, on the main looper after Duration.
        /// </summary>
        public void StartAnimation(Animation animation) { Looper.MainLooper.Post(animation.End, animation.Duration); }
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public View FindViewById(int id) => Find(id);
        internal virtual View Find(int id) => Id == id ? this : null;
        internal View Root { get { View v = this; while (v.parent != null) v = v.parent; return v; } }

        public interface IOnClickListener { void OnClick(View v); }
        public interface IOnLongClickListener { bool OnLongClick(View v); }
    }

    public abstract class ViewGroup : View, IViewParent
    {
        internal readonly List<View> children = new();
        protected ViewGroup(Context context) : base(context) { }
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public virtual void AddView(View child) => AddView(child, -1);
        public virtual void AddView(View child, int index)
        {
            if (child.parent != null) throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.parent = this;
            // Every group defaults a child to wrap_content both ways; Android's defaults depend on
            // the group, FrameLayout for one giving match_parent both ways.
            child.LayoutParameters ??= new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            children.Insert(index < 0 ? children.Count : index, child);
        }
        public virtual void RemoveView(View view) { if (children.Remove(view)) view.parent = null; }
        public virtual void RemoveAllViews() { foreach (var c in children) c.parent = null; children.Clear(); }
        internal override View Find(int id)
        {
            if (Id == id) return this;
            foreach (var c in children.ToArray()) { var v = c.Find(id); if (v != null) return v; }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source.Width, source.Height)
            {
                if (source is MarginLayoutParams m) { LeftMargin = m.LeftMargin; TopMargin = m.TopMargin; RightMargin = m.RightMargin; BottomMargin = m.BottomMargin; }
            }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    // The root of an activity's (or dialog's) view tree; its id is android.R.id.content.
    internal sealed class DecorView : FrameLayout
    {
        internal readonly Window window;
        internal DecorView(Context context, Window window) : base(context) { this.window = window; Id = Android.Resource.Id.Content; }
    }

    public class Window : Java.Lang.Object
    {
        internal readonly DecorView decor;
        internal WindowManagerFlags flags;
        internal View focus;
        internal Window(Context context) { decor = new DecorView(context, this); }
        public virtual void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { this.flags = this.flags & ~mask | flags & mask; }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
        void RemoveItem(int id);
        int Size();
        IMenuItem GetItem(int index);
    }
    public interface IMenuItem
    {
        int ItemId { get; }
        bool IsChecked { get; }
        IMenuItem SetChecked(bool @checked);
    }

    // A menu built from Resources/menu; in an exclusive menu (a navigation bar) checking one item unchecks the others.
    internal sealed class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> items = new();
        internal bool exclusive;
        public IMenuItem FindItem(int id) => items.FirstOrDefault(i => i.ItemId == id);
        public void RemoveItem(int id) => items.RemoveAll(i => i.ItemId == id);
        public int Size() => items.Count;
        public IMenuItem GetItem(int index) => items[index];
    }
    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal Menu menu;
        internal string title;
        internal Drawable icon;
        public int ItemId { get; internal set; }
        public bool IsChecked { get; private set; }
        public IMenuItem SetChecked(bool @checked)
        {
            if (@checked && menu.exclusive) foreach (var i in menu.items) i.IsChecked = false;
            IsChecked = @checked;
            return this;
        }
    }

    // Builds views from Resources/layout/<name>.xml: tag -> stand-in class (or the app's own view class), with
    // android:id, text, hint, visibility, enabled, checked, src, background and app:menu applied.
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android", App = "http://schemas.android.com/apk/res-auto";
        static Dictionary<string, Type> viewTypes;
        readonly Context context;
        internal LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) => new(context);
        public virtual View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var xml = Load("layout", ResTable.Name(resource, "layout"));
            // Children of merge are attached to root even when attachToRoot is false; Android
            // throws InflateException unless a root is given and attachToRoot is true.
            if (xml.Name.LocalName == "merge") { foreach (var c in xml.Elements()) Add(root, Build(c, root != null)); return root; }
            var v = Build(xml, root != null);
            if (root != null && attachToRoot) { root.AddView(v); return root; }
            return v;
        }

        static XElement Load(string folder, string name) => XDocument.Load(ResTable.File(folder, name) ?? throw new InvalidOperationException($"Resources/{folder}/{name}.xml not found")).Root;
        static void Add(ViewGroup g, View v) { if (v != null) g.AddView(v); }

        View Build(XElement e, bool withParams)
        {
            string a(string n) => (string)e.Attribute(A + n);
            var tag = e.Name.LocalName;
            if (tag == "include")
            {
                // Only android:id carries over from the include tag; Android also applies its
                // visibility and layout_ attributes.
                var inc = Build(Load("layout", ((string)e.Attribute("layout")).Split('/')[1]), withParams);
                if (a("id") != null) inc.Id = IdOf(a("id"));
                return inc;
            }
            var type = ViewType(tag == "view" ? (string)e.Attribute("class") : tag);
            // requestFocus and fragment tags give no view here, where Android gives focus to the
            // parent or inflates a fragment; other unknown tags throw InvalidOperationException
            // instead of InflateException.
            if (type == null) return tag is "requestFocus" or "fragment" ? null : throw new InvalidOperationException("Error inflating class " + tag);
            var v = (View)Activator.CreateInstance(type, context);
            // Only layout_width and layout_height are read; margin attributes, which Android
            // applies, are ignored.
            if (withParams) v.LayoutParameters = new ViewGroup.MarginLayoutParams(Size(a("layout_width")), Size(a("layout_height")));
            if (a("id") != null) v.Id = IdOf(a("id"));
            if (v is TextView t) { if (a("text") != null) t.Text = Str(a("text")); if (a("hint") != null) t.Hint = Str(a("hint")); }
            v.Visibility = a("visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
            if (a("enabled") == "false") v.Enabled = false;
            if (v is CompoundButton cb && a("checked") == "true") cb.Checked = true;
            if (a("src") is string src && v is ImageView iv && src.StartsWith("@")) iv.SetImageDrawable(new ResDrawable(src.Split('/')[1]));
            // Literal colors such as #FF0000 and ?attr/ references are skipped, while Android
            // applies both.
            if (a("background") is string bg && bg.StartsWith("@") && bg.Contains('/')) v.background = new ResDrawable(bg.Split('/')[1]);
            if ((string)e.Attribute(App + "menu") is string menu)
            {
                int id = ResTable.Id("menu", menu.Split('/')[1]);
                if (v is Google.Android.Material.Navigation.NavigationBarView nb) nb.InflateMenu(id);
                else if (v is Google.Android.Material.Navigation.NavigationView nv) nv.InflateMenu(id);
            }
            if (v is ViewGroup g) foreach (var c in e.Elements()) Add(g, Build(c, true));
            return v;
        }

        static int Size(string s) => s switch { "match_parent" or "fill_parent" => -1, "wrap_content" or null => -2, _ => int.TryParse(new string(s.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : -2 };
        internal static int IdOf(string s) => s.StartsWith("@android:id/") ? (s == "@android:id/content" ? Android.Resource.Id.Content : 0) : ResTable.Id("id", s.Split('/')[1]);
        string Str(string s) => s.StartsWith("@string/") ? context.Resources.GetString(ResTable.Id("string", s[8..])) : ResTable.Text(new XElement("s", s));

        // Fills a menu from Resources/menu/<name>.xml.
        internal static void InflateMenu(Context context, int menuRes, Menu menu)
        {
            // Items inside group and nested menu elements all land in one flat list; Android
            // builds submenus for the nested ones.
            foreach (var i in Load("menu", ResTable.Name(menuRes, "menu")).Descendants("item"))
            {
                var title = (string)i.Attribute(A + "title") ?? "";
                menu.items.Add(new MenuItem
                {
                    menu = menu, ItemId = IdOf((string)i.Attribute(A + "id")),
                    title = title.StartsWith("@string/") ? context.Resources.GetString(ResTable.Id("string", title[8..])) : title,
                    icon = (string)i.Attribute(A + "icon") is string ic ? new ResDrawable(ic.Split('/')[1]) : null
                });
            }
        }

        // Unqualified tags are Android.Widget / Android.Views / Android.Webkit classes; qualified Java names match the C# full
        // name case-insensitively (com.google.android.material -> Google.Android.Material), so the app's own views work too.
        static Type ViewType(string tag)
        {
            if (tag == null) return null;
            var n = tag.ToLowerInvariant();
            if (n.StartsWith("com.google.android.material.")) n = n[4..];
            for (int pass = 0; pass < 2; pass++)
            {
                lock (typeof(LayoutInflater))
                {
                    if (viewTypes == null || pass == 1)
                    {
                        viewTypes = new();
                        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(x => x == typeof(View).Assembly || x.GetReferencedAssemblies().Any(r => r.Name == "Mono.Android")))
                        {
                            Type[] ts; try { ts = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException ex) { ts = ex.Types.Where(x => x != null).ToArray(); }
                            foreach (var t in ts.Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract)) viewTypes[t.FullName.ToLowerInvariant()] = t;
                        }
                    }
                    if (!n.Contains('.')) foreach (var ns in new[] { "android.widget.", "android.views.", "android.webkit." }) if (viewTypes.TryGetValue(ns + n, out var t)) return t;
                    if (viewTypes.TryGetValue(n, out var q)) return q;
                }
            }
            return null;
        }
    }

    // What the phone shows above the activities: open dialogs, toasts and snackbars, pages handed to the browser.
    internal static class Overlays
    {
        internal static readonly List<Android.App.Dialog> Dialogs = new();
        internal static readonly List<string> Messages = new();
        internal static readonly List<string> Browsed = new();
        internal static void Message(string kind, string text) { lock (Messages) Messages.Add(kind + " \"" + text + "\""); }
    }
}

namespace Android.Views.Animations
{
    public abstract class Animation : Java.Lang.Object
    {
        public virtual long Duration { get; set; }
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;
        internal void End() => AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
        public class AnimationEndEventArgs : EventArgs
        {
            public AnimationEndEventArgs(Animation animation) { Animation = animation; }
            public Animation Animation { get; }
        }
    }

    public class AlphaAnimation : Animation
    {
        /// <summary>
        /// The alpha values are ignored, so nothing fades; Android animates the view's alpha from
        /// one value to the other.
        /// </summary>
        public AlphaAnimation(float fromAlpha, float toAlpha) { }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }
    public enum ImeAction { Done = 6 }
    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => windowToken != null;
    }
}
