// Stands in for Android.Graphics and Android.Graphics.Drawables: colours, paint flags, drawables that remember what they show.
using Android.Graphics.Drawables;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;
        public int ToArgb() => argb;
        public static implicit operator int(Color c) => c.argb;
        public static Color Argb(int alpha, int red, int green, int blue) => new(alpha << 24 | (red & 255) << 16 | (green & 255) << 8 | blue & 255);
        public static Color Rgb(int red, int green, int blue) => Argb(255, red, green, blue);
        public static Color Black => new(unchecked((int)0xFF000000));
        public static Color Gray => new(unchecked((int)0xFF888888));
        public static Color Green => new(unchecked((int)0xFF00FF00));
        public override string ToString() => "#" + ((uint)argb).ToString("X8");

        static readonly Dictionary<string, uint> named = new()
        {
            ["black"] = 0xFF000000, ["darkgray"] = 0xFF444444, ["gray"] = 0xFF888888, ["lightgray"] = 0xFFCCCCCC, ["white"] = 0xFFFFFFFF,
            ["red"] = 0xFFFF0000, ["green"] = 0xFF00FF00, ["blue"] = 0xFF0000FF, ["yellow"] = 0xFFFFFF00, ["cyan"] = 0xFF00FFFF,
            ["magenta"] = 0xFFFF00FF, ["transparent"] = 0
        };
        // android.graphics.Color.parseColor: #RRGGBB, #AARRGGBB or a colour name; anything else is an IllegalArgumentException.
        public static Color ParseColor(string colorString)
        {
            var s = colorString ?? throw new ArgumentNullException(nameof(colorString));
            if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9) && uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber, null, out var v))
                return new((int)(s.Length == 7 ? v | 0xFF000000 : v));
            if (named.TryGetValue(s.ToLowerInvariant(), out v)) return new((int)v);
            // Unknown input throws System.ArgumentException here, while Mono.Android raises
            // Java.Lang.IllegalArgumentException. Names that Android also accepts, such as grey,
            // aqua or navy, are missing from the table.
            throw new ArgumentException("Unknown color");
        }
    }

    public sealed class Bitmap : Java.Lang.Object { }
    [Flags] public enum PaintFlags { UnderlineText = 8 }
    public enum TypefaceStyle { Normal = 0, Bold = 1 }

    public class Paint : Java.Lang.Object
    {
        public Paint() { }
        public virtual Color Color { get; set; }
        public virtual PaintFlags Flags { get; set; }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            Mode(string name) { value = name; }
            public static Mode Multiply { get; } = new("MULTIPLY");
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        internal string name; // the resource name (or colour) it shows
        internal Color? filter;
        /// <summary>
        /// The mode is ignored and the colour is only stored, whereas Android tints the drawing
        /// with the given Porter-Duff mode.
        /// </summary>
        public virtual void SetColorFilter(Color color, PorterDuff.Mode mode) { filter = color; }
        public override string ToString() => name;
    }
    internal sealed class ResDrawable : Drawable { internal ResDrawable(string name) { this.name = name; } }
}
