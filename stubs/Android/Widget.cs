// Stands in for Android.Widget: text views, buttons, switches, images, layouts, lists and their adapters.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
    /// <summary>
    /// Mimics Android widget classes as C# objects. Setters only store values, events are raised
    /// synchronously, and a list view builds its rows from its adapter in a callback posted to the
    /// main looper.
    /// </summary>
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class TextView : View
    {
        string text = "";
        internal Color? textColor, hintColor;
        public TextView(Context context) : base(context) { }
        public string Text { get => text; set => text = value ?? ""; }
        public string Hint { get; set; }
        public virtual ITransformationMethod TransformationMethod { get; set; }
        public virtual InputTypes InputType { get; set; }
        public virtual PaintFlags PaintFlags { get; set; }
        public virtual void SetTextColor(Color color) { textColor = color; }
        public virtual void SetHintTextColor(Color color) { hintColor = color; }
        public void SetHint(int resid) => Hint = Context.Resources.GetString(resid);
        public void SetText(int resid) => Text = Context.Resources.GetString(resid);
        public void SetText(ICharSequence text, BufferType type) => Text = text?.ToString();
        public void SetText(string text, BufferType type) => Text = text;
        public event EventHandler<EditorActionEventArgs> EditorAction;
        /// <summary>
        /// Only raises EditorAction. Unlike Android, an unhandled Next or Done action here neither
        /// moves focus nor closes the keyboard.
        /// </summary>
        public virtual void OnEditorAction(ImeAction actionCode) => EditorAction?.Invoke(this, new EditorActionEventArgs(false, actionCode));

        public sealed class BufferType : Java.Lang.Object
        {
            BufferType(string name) { value = name; }
            public static BufferType Normal { get; } = new("NORMAL");
            public static BufferType Spannable { get; } = new("SPANNABLE");
            public static BufferType Editable { get; } = new("EDITABLE");
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId) { Handled = handled; ActionId = actionId; }
            public ImeAction ActionId { get; }
            public bool Handled { get; set; }
        }
    }

    public class EditText : TextView { public EditText(Context context) : base(context) { } }
    public class Button : TextView { public Button(Context context) : base(context) { } }

    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public virtual bool Checked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public virtual void Toggle() => Checked = !Checked;
        public override bool PerformClick() { Toggle(); return base.PerformClick(); }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton { public Switch(Context context) : base(context) { } }
    public class CheckBox : CompoundButton { public CheckBox(Context context) : base(context) { } }

    public class ImageView : View
    {
        internal Drawable image;
        public ImageView(Context context) : base(context) { }
        public virtual void SetImageDrawable(Drawable drawable) { image = drawable; }
        public virtual void SetImageResource(int resId) { image = resId == 0 ? null : Context.Resources.GetDrawable(resId); }
    }
    public class ImageButton : ImageView { public ImageButton(Context context) : base(context) { } }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public virtual Drawable ProgressDrawable { get; set; } = new ResDrawable("progress_horizontal");
        public virtual int Max { get; set; } = 100;
        /// <summary>
        /// Progress is stored exactly as given, while Android clamps it to the range 0 to Max.
        /// </summary>
        public virtual int Progress { get; set; }
    }

    public class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }
    public class RelativeLayout : ViewGroup { public RelativeLayout(Context context) : base(context) { } }
    public class ScrollView : FrameLayout { public ScrollView(Context context) : base(context) { } }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public virtual Orientation Orientation { get; set; }
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(ViewGroup.LayoutParams p) : base(p) { }
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter() { }
        public abstract T this[int position] { get; }
    }

    // Rows are views from the given layout whose text is the item's ToString, as ArrayAdapter does.
    public class ArrayAdapter<T> : BaseAdapter
    {
        readonly Context context;
        readonly int resource;
        readonly T[] objects;
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { this.context = context; resource = textViewResourceId; this.objects = objects; }
        public override int Count => objects.Length;
        public override long GetItemId(int position) => position;
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var v = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
            // Android throws when the row is not a TextView and no text view id was given. This
            // stub instead searches the row for its first TextView, and leaves the row unchanged
            // if it finds none.
            var tv = v as TextView ?? Find<TextView>(v);
            if (tv != null) tv.Text = objects[position]?.ToString();
            return v;
        }
        static V Find<V>(View v) where V : View => v as V ?? (v is ViewGroup g ? g.children.Select(Find<V>).FirstOrDefault(x => x != null) : null);
    }

    public abstract class AdapterView : ViewGroup
    {
        bool pending;
        protected AdapterView(Context context) : base(context) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;
        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }
        // Rows are rebuilt on the UI thread after the adapter is set or reports a change, as a layout pass would.
        internal void RequestLayout()
        {
            if (pending) return;
            pending = true;
            Looper.MainLooper.Post(() => { pending = false; Layout(); }, 0);
        }
        internal abstract void Layout();

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public class ListView : AdapterView
    {
        IListAdapter adapter;
        public ListView(Context context) : base(context) { }
        public virtual IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter o) o.Changed -= RequestLayout;
                adapter = value;
                if (adapter is BaseAdapter n) n.Changed += RequestLayout;
                RequestLayout();
            }
        }
        /// <summary>
        /// Inflates every row afresh with no convertView, unlike Android's ListView, which creates
        /// only the visible rows and passes recycled views back to GetView.
        /// </summary>
        internal override void Layout()
        {
            RemoveAllViews();
            if (adapter != null) for (int i = 0; i < adapter.Count; i++) AddView(adapter.GetView(i, null, this));
        }
    }
}
