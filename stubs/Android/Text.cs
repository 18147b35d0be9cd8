// Stands in for Android.Text (Html, spans, input types) and Android.Text.Method / Android.Text.Style.
using System.Net;
using System.Text.RegularExpressions;
using Java.Lang;

namespace Android.Text
{
    /// <summary>
    /// Imitates Android's text classes: HTML becomes plain text, and spans are only stored in a
    /// list.
    /// </summary>
    public interface ISpanned : ICharSequence { }
    [Flags] public enum InputTypes { ClassText = 1, ClassPhone = 3, TextVariationPassword = 0x80 }
    public enum SpanTypes { ExclusiveExclusive = 33 }

    public class Html : Java.Lang.Object
    {
        // Html.fromHtml: the text the markup shows (line breaks for <br> and paragraphs, entities decoded).
        public static ISpanned FromHtml(string source)
        {
            var s = Regex.Replace(source ?? "", @"\s+", " ");
            s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</p\s*>", "\n\n", RegexOptions.IgnoreCase);
            // Android keeps bold and link spans and the last paragraph's trailing newlines; this
            // stub returns plain, trimmed text.
            return new Spanned(WebUtility.HtmlDecode(Regex.Replace(s, @"<[^>]*>", "")).Trim());
        }
    }
    internal sealed class Spanned : Java.Lang.Object, ISpanned { internal Spanned(string text) { value = text; } }

    public class SpannableStringBuilder : Java.Lang.Object, ICharSequence
    {
        internal readonly List<(Java.Lang.Object what, int start, int end)> spans = new();
        public SpannableStringBuilder(string text) { value = text ?? ""; }
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            int len = ((string)value).Length;
            if (start < 0 || end < start || end > len) throw new IndexOutOfRangeException($"setSpan ({start} ... {end}) ends beyond length {len}");
            spans.Add((what, start, end));
        }
    }

    public class TextUtils : Java.Lang.Object
    {
        public static bool IsEmpty(string str) => string.IsNullOrEmpty(str);
    }
}

namespace Android.Text.Method
{
    public interface ITransformationMethod { }
    public class HideReturnsTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public HideReturnsTransformationMethod() { }
        public static HideReturnsTransformationMethod Instance { get; } = new();
    }
    public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public PasswordTransformationMethod() { }
        public static PasswordTransformationMethod Instance { get; } = new();
    }
}

namespace Android.Text.Style
{
    public class StyleSpan : Java.Lang.Object
    {
        public StyleSpan(Android.Graphics.TypefaceStyle style) { Style = style; }
        public Android.Graphics.TypefaceStyle Style { get; }
    }
}
