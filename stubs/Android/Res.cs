// Stands in for Android.Content.Res: resources read from the app's Resources/ folder (strings, styles, themes, drawables, assets),
// with ids taken from the app's generated _Microsoft.Android.Resource.Designer.ResourceConstant.
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Content.Res
{
    public enum Access { Unknown = 0, Random = 1, Streaming = 2, Buffer = 3 }

    public sealed class AssetManager : Java.Lang.Object
    {
        internal AssetManager() { }
        /// <summary>
        /// The access mode is ignored, and the file comes from an Assets folder beside the program
        /// rather than from the APK.
        /// </summary>
        public Stream Open(string fileName, Access accessMode) => System.IO.File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }

    public class ColorStateList : Java.Lang.Object { }

    public sealed class Configuration : Java.Lang.Object
    {
        public Configuration() { }
        public Java.Util.Locale Locale { get; set; }
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources App = new();
        readonly Configuration config = new() { Locale = Java.Util.Locale.Default };
        internal Resources() { }
        public virtual DisplayMetrics DisplayMetrics { get; } = new();
        public virtual Configuration Configuration => config;
        public virtual void UpdateConfiguration(Configuration config, DisplayMetrics metrics) { if (config?.Locale != null) this.config.Locale = config.Locale; }
        /// <summary>
        /// An unknown id throws KeyNotFoundException and a name with no value gives null, where
        /// Android throws Resources.NotFoundException in both cases.
        /// </summary>
        public virtual string GetString(int id) => ResTable.Text(ResTable.Value("string", ResTable.Name(id, "string"), config.Locale?.Language));
        public virtual string GetString(int id, params Java.Lang.Object[] formatArgs) => ResTable.Format(GetString(id), formatArgs);
        public virtual Drawable GetDrawable(int id) => new ResDrawable(ResTable.Name(id, null));
        internal Theme NewTheme() => new Theme();

        public sealed class Theme : Java.Lang.Object
        {
            internal readonly List<string> styles = new(); // applied styles, last wins
            internal Theme() { }
            /// <summary>
            /// The force flag is ignored, so a later style always wins, whereas Android keeps
            /// earlier values when force is false.
            /// </summary>
            public void ApplyStyle(int resId, bool force) { lock (styles) styles.Add(ResTable.Name(resId, "style")); }
            /// <summary>
            /// resolveRefs is ignored and references are always followed. An id that is not an attr
            /// throws KeyNotFoundException, where Android returns false.
            /// </summary>
            public bool ResolveAttribute(int resid, TypedValue outValue, bool resolveRefs) => ResTable.Resolve(this, ResTable.Name(resid, "attr"), outValue, 0);
        }
    }

    // Resource ids <-> names (from the app's designer class) and the XML under AppContext.BaseDirectory/Resources.
    internal static class ResTable
    {
        static Dictionary<int, (string type, string name)> ids;
        static Dictionary<string, int> names;
        static Dictionary<string, Dictionary<string, XElement>> values; // language ("" = default) -> "type/name" -> element
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static bool LoadIds()
        {
            if (ids != null) return true;
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("_Microsoft.Android.Resource.Designer.ResourceConstant")).FirstOrDefault(x => x != null);
            if (t == null) return false;
            var i = new Dictionary<int, (string, string)>(); var n = new Dictionary<string, int>();
            foreach (var nt in t.GetNestedTypes())
            {
                var type = nt.Name == "Attribute" ? "attr" : nt.Name.ToLowerInvariant();
                foreach (var f in nt.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                {
                    int id = (int)f.GetRawConstantValue();
                    i[id] = (type, f.Name); n[type + "/" + f.Name] = id;
                }
            }
            names = n; ids = i;
            return true;
        }

        internal static (string type, string name) Lookup(int id) { lock (typeof(ResTable)) return LoadIds() && ids.TryGetValue(id, out var r) ? r : default; }
        internal static string Name(int id, string type)
        {
            var r = Lookup(id);
            if (r.name == null || type != null && r.type != type) throw new KeyNotFoundException($"Resource ID #0x{id:x}");
            return r.name;
        }
        internal static int Id(string type, string name) { lock (typeof(ResTable)) return LoadIds() && names.TryGetValue(type + "/" + name.Replace('.', '_'), out var id) ? id : 0; }

        // The file of a layout or menu, e.g. Resources/layout/screen_menu_user.xml (file names keep their case).
        internal static string File(string folder, string name)
        {
            var f = Path.Combine(Root, folder, name + ".xml");
            if (System.IO.File.Exists(f)) return f;
            var dir = Path.Combine(Root, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir).FirstOrDefault(x => Path.GetFileNameWithoutExtension(x).Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
        }

        static Dictionary<string, Dictionary<string, XElement>> Values()
        {
            lock (typeof(ResTable))
            {
                if (values != null) return values;
                var v = new Dictionary<string, Dictionary<string, XElement>> { [""] = new() };
                if (Directory.Exists(Root))
                    foreach (var dir in Directory.GetDirectories(Root, "values*").OrderBy(d => d.Length))
                    {
                        // Only a two-letter lowercase language qualifier counts. Other folders
                        // such as values-night or values-v21 fold into the default or language set
                        // and, being read later, override it, while Android picks by the device
                        // configuration.
                        var lang = Path.GetFileName(dir).Split('-').Skip(1).FirstOrDefault(x => x.Length == 2 && x.All(char.IsLower)) ?? "";
                        if (!v.TryGetValue(lang, out var d)) v[lang] = d = new();
                        foreach (var f in Directory.GetFiles(dir, "*.xml"))
                            foreach (var e in XDocument.Load(f).Root.Elements())
                            {
                                var name = (string)e.Attribute("name");
                                var type = e.Name.LocalName == "item" ? (string)e.Attribute("type") : e.Name.LocalName;
                                if (name != null && type != null) d[type + "/" + name.Replace('.', '_')] = e;
                            }
                    }
                return values = v;
            }
        }

        internal static XElement Value(string type, string name, string lang)
        {
            var v = Values(); var key = type + "/" + name.Replace('.', '_');
            if (lang != null && v.TryGetValue(lang, out var d) && d.TryGetValue(key, out var e)) return e;
            return v[""].TryGetValue(key, out e) ? e : null;
        }

        // A string's text as aapt2 compiles it: tags dropped, whitespace collapsed unless quoted, escapes resolved.
        internal static string Text(XElement e)
        {
            if (e == null) return null;
            var s = e.Value;
            if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
            else s = Regex.Replace(s, @"\s+", " ").Trim();
            return Regex.Replace(s, @"\\(u[0-9a-fA-F]{4}|.)", m => m.Groups[1].Value switch
            {
                "n" => "\n", "t" => "\t", var x when x.Length == 5 => ((char)Convert.ToInt32(x[1..], 16)).ToString(), var x => x
            });
        }

        // Java's String.format on a string resource: %1$s, %d, %.2f, %x, %%, %n.
        internal static string Format(string fmt, Java.Lang.Object[] args)
        {
            var vals = (args ?? Array.Empty<Java.Lang.Object>()).Select(a => a?.value ?? a?.ToString()).ToArray();
            int next = 0;
            // Flags other than - and 0 are ignored, unknown conversions print the value's text,
            // and numbers use the invariant culture, unlike Java's locale-aware String.format.
            return Regex.Replace(fmt, @"%(?:(\d+)\$)?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([a-zA-Z%])", m =>
            {
                char c = m.Groups[5].Value[0];
                if (c == '%') return "%";
                if (c == 'n') return "\n";
                int i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
                if (i >= vals.Length) throw new FormatException("Format specifier '" + m.Value + "' has no argument");
                var v = vals[i]; var inv = System.Globalization.CultureInfo.InvariantCulture;
                string s = char.ToLowerInvariant(c) switch
                {
                    'd' => Convert.ToInt64(v).ToString(inv),
                    'f' => Convert.ToDouble(v).ToString("F" + (m.Groups[4].Success ? m.Groups[4].Value : "6"), inv),
                    'x' => Convert.ToInt64(v).ToString(c == 'X' ? "X" : "x"),
                    _ => v?.ToString() ?? "null"
                };
                int w = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
                return m.Groups[2].Value.Contains('-') ? s.PadRight(w) : s.PadLeft(w, m.Groups[2].Value.Contains('0') ? '0' : ' ');
            });
        }

        static XElement Style(string name) => name == null ? null : Value("style", name, null);
        static XElement Parent(XElement style)
        {
            var p = (string)style.Attribute("parent");
            if (p == null) { var n = (string)style.Attribute("name"); int dot = n.LastIndexOf('.'); return dot > 0 ? Style(n[..dot]) : null; }
            return p.Length == 0 || p.StartsWith("@android:") || p.StartsWith("android:") ? null : Style(p.Replace("@style/", ""));
        }
        static string Local(string n) => n?[(n.IndexOf(':') + 1)..];

        // Theme attribute lookup: the applied styles (last first), each with its parents; references are followed.
        internal static bool Resolve(Resources.Theme theme, string attr, TypedValue tv, int depth)
        {
            if (depth > 10) return false;
            string[] styles; lock (theme.styles) styles = theme.styles.ToArray();
            for (int i = styles.Length - 1; i >= 0; i--)
                for (var st = Style(styles[i]); st != null; st = Parent(st))
                {
                    var item = st.Elements("item").FirstOrDefault(x => Local((string)x.Attribute("name")) == attr);
                    if (item != null) return Set(theme, item.Value.Trim(), tv, depth);
                }
            return false;
        }

        static bool Set(Resources.Theme theme, string v, TypedValue tv, int depth)
        {
            tv.String = null; tv.ResourceId = 0; tv.Data = 0; tv.Type = TypedValue.TypeString;
            if (v.StartsWith("?")) return Resolve(theme, Local(v[1..].Replace("attr/", "")), tv, depth + 1);
            if (v == "@null") { tv.Type = TypedValue.TypeNull; return true; }
            if (v.StartsWith("@"))
            {
                var p = v[1..].Replace("+", "").Split('/');
                var type = Local(p[0]);
                tv.ResourceId = Id(type, p[1]);
                // References other than strings and colours give the text res/type/name.xml, and
                // plain values stay TypeString, whereas Android types dimensions, booleans and
                // integers and keeps the file's real extension.
                var text = type is "string" or "color" ? Text(Value(type, p[1], Resources.App.Configuration.Locale?.Language)) : "res/" + type + "/" + p[1] + ".xml";
                if (type == "color" && text != null) { tv.Data = Android.Graphics.Color.ParseColor(text).ToArgb(); tv.Type = TypedValue.TypeIntColorArgb8; }
                tv.String = text == null ? null : new Java.Lang.String(text);
                return true;
            }
            tv.String = new Java.Lang.String(v);
            if (v.StartsWith("#")) { try { tv.Data = Android.Graphics.Color.ParseColor(v).ToArgb(); } catch (ArgumentException) { } }
            return true;
        }
    }
}
