// Stands in for Java.Lang, Java.IO, Java.Util, Java.Interop and Android.Runtime of Mono.Android: the Java object model under the bindings.
using System.IO.Compression;
using Android.Runtime;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Property)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Java.Lang
{
    public interface ICharSequence { }

    public class Object : IDisposable
    {
        static long handles;
        internal object value; // the .NET value behind int/string conversions
        /// <summary>
        /// Handle is the next value of a process-wide counter, not a JNI reference as in
        /// Mono.Android.
        /// </summary>
        public Object() { Handle = (IntPtr)Interlocked.Increment(ref handles); }
        /// <summary>
        /// The ownership argument is ignored, and a zero handle gets a fresh counter value instead.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle != IntPtr.Zero ? handle : (IntPtr)Interlocked.Increment(ref handles); }
        public IntPtr Handle { get; }
        public Class Class => new Class(GetType());
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        /// <summary>
        /// Nothing is released and Handle keeps its value, whereas Mono.Android frees the Java
        /// peer.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
        public override string ToString() => value?.ToString() ?? GetType().FullName + "@" + GetHashCode().ToString("x");
        public static implicit operator Object(int value) => new Object { value = value };
        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static explicit operator int(Object value) => Convert.ToInt32(value.value);
        public static explicit operator string(Object value) => value?.ToString();
    }

    public sealed class Class : Object
    {
        readonly Type type;
        internal Class(Type type) { this.type = type; }
        public string SimpleName => type.Name;
    }

    public sealed class String : Object, ICharSequence
    {
        public String(string value) { this.value = value; }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;
        public File(string pathname) { path = pathname; }
        public virtual bool Mkdirs() { if (Directory.Exists(path)) return false; Directory.CreateDirectory(path); return true; }
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        static Locale display;
        public Locale(string language) { Language = language.ToLowerInvariant(); }
        public string Language { get; }
        public static Locale Default { get; set; } = new Locale(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        /// <summary>
        /// Setting Format replaces Default, and the Display locale is stored where nothing reads
        /// it. Java's setDefault with a category leaves getDefault unchanged.
        /// </summary>
        public static void SetDefault(Category category, Locale newLocale) { if (category == Category.Display) display = newLocale; else Default = newLocale; }
        public override string ToString() => Language;

        public sealed class Category : Java.Lang.Object
        {
            public static Category Display { get; } = new Category();
            public static Category Format { get; } = new Category();
        }
    }
}

namespace Java.Util.Jar
{
    public class Attributes : Java.Lang.Object { }
}

namespace Java.Util.Zip
{
    public class ZipEntry : Java.Lang.Object
    {
        internal ZipEntry(string name) { Name = name; }
        public virtual string Name { get; }
        public virtual bool IsDirectory => Name.EndsWith("/");
    }

    // Reads the entries in order, as java.util.zip.ZipInputStream does; Read returns -1 at the end of an entry.
    public class ZipInputStream : Java.Lang.Object
    {
        readonly ZipArchive zip;
        readonly Stream input;
        int next;
        Stream current;
        public ZipInputStream(Stream input)
        {
            if (!input.CanSeek) { var m = new MemoryStream(); input.CopyTo(m); m.Position = 0; input = m; }
            this.input = input;
            zip = new ZipArchive(input, ZipArchiveMode.Read);
        }
        public virtual ZipEntry NextEntry
        {
            get
            {
                current?.Dispose(); current = null;
                if (next >= zip.Entries.Count) return null;
                var e = zip.Entries[next++];
                if (!e.FullName.EndsWith("/")) current = e.Open();
                return new ZipEntry(e.FullName);
            }
        }
        public virtual int Read(byte[] b)
        {
            if (current == null) return -1;
            int n = current.Read(b, 0, b.Length);
            return n == 0 && b.Length > 0 ? -1 : n;
        }
        protected override void Dispose(bool disposing) { current?.Dispose(); zip.Dispose(); input.Dispose(); }
    }
}
