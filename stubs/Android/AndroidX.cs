// Stands in for the AndroidX bindings: fragments with their transactions and back stack, RecyclerView, AppCompat
// dialogs and switches, the drawer, swipe-refresh and constraint layouts, permission helpers.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        internal FragmentManager manager;
        internal int containerId;
        internal bool created;
        internal View view;
        public Fragment() { }
        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public FragmentManager FragmentManager => manager;
        public Bundle Arguments { get; set; }
        public View View => view;
        public LayoutInflater LayoutInflater => LayoutInflater.From(Activity);
        public Resources Resources => (Activity ?? Application.Context).Resources;
        public string GetString(int resId) => Resources.GetString(resId);
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnResume() { }
        public virtual void OnDestroyView() { }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager fragments;
        public FragmentActivity() { }
        public virtual FragmentManager SupportFragmentManager => fragments ??= new FragmentManager(this);
        // Back first pops the fragment back stack, as ComponentActivity's back dispatcher does.
        public override void OnBackPressed() { if (SupportFragmentManager.BackStackEntryCount > 0) SupportFragmentManager.PopBackStack(); else base.OnBackPressed(); }
        internal override void PerformResume() { base.PerformResume(); SupportFragmentManager.Resume(); }
    }

    // Runs committed transactions on the UI thread: the fragment's lifecycle, its view put into the container with that id,
    // and a back stack of transactions that PopBackStack reverses.
    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        internal readonly List<Fragment> added = new();
        readonly List<List<(bool add, Fragment f, int container)>> backStack = new();
        internal FragmentManager(FragmentActivity activity) { this.activity = activity; }
        public virtual Fragment FindFragmentById(int id) => added.LastOrDefault(f => f.containerId == id || f.view?.Id == id);
        public virtual FragmentTransaction BeginTransaction() => new(this);
        public virtual void PopBackStack() => Looper.MainLooper.Post(Pop, 0);
        public virtual int BackStackEntryCount => backStack.Count;

        internal void Execute(List<(int container, Fragment f)> replaces, bool addToBackStack)
        {
            var done = new List<(bool, Fragment, int)>();
            foreach (var (c, f) in replaces)
            {
                foreach (var old in added.Where(x => x.containerId == c && x != f).ToArray()) { Detach(old, !addToBackStack); done.Add((false, old, c)); }
                if (!added.Contains(f)) { Attach(f, c); done.Add((true, f, c)); }
            }
            if (addToBackStack) backStack.Add(done);
        }

        void Pop()
        {
            if (backStack.Count == 0) return;
            var rec = backStack[^1];
            backStack.RemoveAt(backStack.Count - 1);
            for (int i = rec.Count - 1; i >= 0; i--) if (rec[i].add) Detach(rec[i].f, true); else Attach(rec[i].f, rec[i].container);
        }

        void Attach(Fragment f, int container)
        {
            f.Activity = activity; f.manager = this; f.containerId = container;
            added.Add(f);
            if (!f.created) { f.created = true; f.OnCreate(null); }
            var parent = activity.FindViewById(container) as ViewGroup ?? throw new InvalidOperationException($"No view found for id 0x{container:x} for fragment {f.GetType().Name}");
            f.view = f.OnCreateView(LayoutInflater.From(activity), parent, null);
            if (f.view != null) { (f.view.Parent as ViewGroup)?.RemoveView(f.view); parent.AddView(f.view); }
            if (activity.state == 3) f.OnResume();
        }

        void Detach(Fragment f, bool destroy)
        {
            added.Remove(f);
            if (f.view != null) { (f.view.Parent as ViewGroup)?.RemoveView(f.view); f.OnDestroyView(); f.view = null; }
            if (destroy) f.created = false;
        }

        internal void Resume() { foreach (var f in added.ToArray()) f.OnResume(); }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        public const int TransitFragmentFade = 4099;
        readonly FragmentManager fm;
        readonly List<(int, Fragment)> replaces = new();
        bool addToBackStack;
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }
        public virtual FragmentTransaction Replace(int containerViewId, Fragment fragment) { replaces.Add((containerViewId, fragment)); return this; }
        /// <summary>
        /// The name is dropped here; AndroidX keeps it on the back-stack entry so that entry can be
        /// popped by name.
        /// </summary>
        public virtual FragmentTransaction AddToBackStack(string name) { addToBackStack = true; return this; }
        /// <summary>
        /// The transition is ignored, so no fade or other animation runs, unlike AndroidX.
        /// </summary>
        public virtual FragmentTransaction SetTransition(int transit) => this;
        /// <summary>
        /// Always returns 0 here; AndroidX returns the back-stack entry's identifier when
        /// AddToBackStack was called and a negative number otherwise.
        /// </summary>
        public virtual int Commit() { Looper.MainLooper.Post(() => fm.Execute(replaces, addToBackStack), 0); return 0; }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        Adapter adapter;
        LayoutManager layout;
        bool pending;
        public RecyclerView(Context context) : base(context) { }
        public virtual Adapter GetAdapter() => adapter;
        public virtual void SetAdapter(Adapter adapter) { this.adapter?.views.Remove(this); this.adapter = adapter; adapter?.views.Add(this); RequestLayout(); }
        public virtual void SetLayoutManager(LayoutManager layout) { this.layout = layout; RequestLayout(); }
        /// <summary>
        /// Decorations are discarded, so no dividers or other drawing appear, unlike RecyclerView.
        /// </summary>
        public virtual void AddItemDecoration(ItemDecoration decor) { }

        // Rows are rebuilt on the UI thread after the adapter is set or notifies a change, as a layout pass would;
        // like Android, nothing is laid out without a layout manager.
        internal void RequestLayout()
        {
            if (pending) return;
            pending = true;
            Looper.MainLooper.Post(() =>
            {
                pending = false;
                // Every row is created and bound anew on each pass with no holder reuse, while
                // RecyclerView binds only the rows on screen and recycles holders; a large
                // ItemCount builds every row here.
                RemoveAllViews();
                if (adapter == null || layout == null) return;
                for (int i = 0; i < adapter.ItemCount; i++)
                {
                    int type = adapter.GetItemViewType(i);
                    var vh = adapter.OnCreateViewHolder(this, type);
                    vh.position = i; vh.ItemViewType = type;
                    adapter.OnBindViewHolder(vh, i);
                    AddView(vh.ItemView);
                }
            }, 0);
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> views = new();
            readonly List<AdapterDataObserver> observers = new();
            protected Adapter() { }
            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public virtual int GetItemViewType(int position) => 0;
            public virtual void RegisterAdapterDataObserver(AdapterDataObserver observer) => observers.Add(observer);
            void Relayout() { foreach (var v in views.ToArray()) v.RequestLayout(); }
            public void NotifyDataSetChanged() { Relayout(); foreach (var o in observers.ToArray()) o.OnChanged(); }
            public void NotifyItemChanged(int position) => Relayout();
            public void NotifyItemMoved(int fromPosition, int toPosition) => Relayout();
            public void NotifyItemRemoved(int position) => Relayout();
        }

        public abstract class AdapterDataObserver : Java.Lang.Object
        {
            protected AdapterDataObserver() { }
            public virtual void OnChanged() { }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            internal int position = -1;
            public ViewHolder(View itemView) { ItemView = itemView; }
            public View ItemView { get; set; }
            public int AdapterPosition => position;
            public int LayoutPosition => position;
            public int ItemViewType { get; internal set; }
        }

        public abstract class ItemDecoration : Java.Lang.Object { }
        public abstract class LayoutManager : Java.Lang.Object { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager { public LinearLayoutManager(Context context) { } }

    public class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public const int Horizontal = 0, Vertical = 1;
        /// <summary>
        /// The context and orientation are ignored and nothing is drawn.
        /// </summary>
        public DividerItemDecoration(Context context, int orientation) { }
    }

    public class ItemTouchHelper : RecyclerView.ItemDecoration
    {
        public const int Up = 1, Down = 2;
        internal readonly Callback callback;
        internal RecyclerView recyclerView;
        public ItemTouchHelper(Callback callback) { this.callback = callback; }
        /// <summary>
        /// Only the reference is kept; ItemTouchHelper also registers itself as a decoration and
        /// touch listener, so no drag or swipe ever reaches the Callback here.
        /// </summary>
        public virtual void AttachToRecyclerView(RecyclerView recyclerView) { this.recyclerView = recyclerView; }
        /// <summary>
        /// Does nothing here; ItemTouchHelper starts dragging the row.
        /// </summary>
        public virtual void StartDrag(RecyclerView.ViewHolder viewHolder) { }

        public abstract class Callback : Java.Lang.Object
        {
            protected Callback() { }
            public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
            public static int MakeMovementFlags(int dragFlags, int swipeFlags) => (swipeFlags | dragFlags) | swipeFlags << 8 | dragFlags << 16;
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AlertDialog : Android.App.AlertDialog
    {
        internal AlertDialog(Context context) : base(context) { }

        public new class Builder : Java.Lang.Object
        {
            readonly AlertDialog d;
            public Builder(Context context) : this(context, 0) { }
            /// <summary>
            /// The theme id is ignored; AppCompat applies it to the dialog.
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
}

namespace AndroidX.AppCompat.Widget
{
    public class SwitchCompat : CompoundButton { public SwitchCompat(Context context) : base(context) { } }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public class ConstraintLayout : ViewGroup { public ConstraintLayout(Context context) : base(context) { } }
}

namespace AndroidX.DrawerLayout.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeUnlocked = 0, LockModeLockedClosed = 1;
        internal int lockMode;
        public DrawerLayout(Context context) : base(context) { }
        /// <summary>
        /// Only the mode is stored; DrawerLayout also closes an open drawer when it is locked
        /// closed.
        /// </summary>
        public virtual void SetDrawerLockMode(int lockMode) { this.lockMode = lockMode; }
        /// <summary>
        /// This stub never raises DrawerOpened, while the widget raises it once a drawer is fully
        /// open.
        /// </summary>
        public event EventHandler<DrawerOpenedEventArgs> DrawerOpened;
        public class DrawerOpenedEventArgs : EventArgs
        {
            public DrawerOpenedEventArgs(View drawerView) { DrawerView = drawerView; }
            public View DrawerView { get; }
        }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context) { }
        public virtual bool Refreshing { get; set; }
        public event EventHandler Refresh;
        // The user's pull-down: the spinner shows and the listener is told, as the widget does.
        internal void Pull() { Refreshing = true; Refresh?.Invoke(this, EventArgs.Empty); }
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        protected ContextCompat() { }
        public static Permission CheckSelfPermission(Context context, string permission) => context.PackageManager.CheckPermission(permission, context.PackageName);
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        protected ActivityCompat() { }
        // The request is answered on the UI thread: granted unless the run denies the permission.
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Looper.MainLooper.Post(() =>
            {
                var results = permissions.Select(PackageManager.Grant).ToArray();
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
            }, 0);
        }
    }
}
