// Stands in for Google.Android.Material: the bottom navigation bar and drawer navigation view (menus from
// Resources/menu) and the Snackbar.
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.Navigation
{
    public abstract class NavigationBarView : FrameLayout
    {
        internal readonly Menu menu = new() { exclusive = true };
        IOnItemSelectedListener listener;
        protected NavigationBarView(Context context) : base(context) { }
        public virtual IMenu Menu => menu;
        public virtual ColorStateList ItemIconTintList { get; set; }
        public virtual void SetOnItemSelectedListener(IOnItemSelectedListener listener) { this.listener = listener; }
        // One item view per menu item, with the item's id (so FindViewById finds it); the first item starts selected.
        public void InflateMenu(int resId)
        {
            LayoutInflater.InflateMenu(Context, resId, menu);
            foreach (var i in menu.items) AddView(new BottomNavigation.BottomNavigationItemView(Context) { Id = i.ItemId, item = i });
            if (menu.items.Count > 0) menu.items[0].SetChecked(true);
        }
        // Setting it selects the item as a tap does: the listener is asked first, and the item is checked if it agrees.
        public virtual int SelectedItemId
        {
            get => menu.items.FirstOrDefault(i => i.IsChecked)?.ItemId ?? 0;
            set { if (menu.FindItem(value) is IMenuItem item && (listener?.OnNavigationItemSelected(item) ?? true)) item.SetChecked(true); }
        }
        public interface IOnItemSelectedListener { bool OnNavigationItemSelected(IMenuItem item); }
    }

    public class NavigationView : FrameLayout
    {
        internal readonly Menu menu = new();
        public NavigationView(Context context) : base(context) { }
        public virtual IMenu Menu => menu;
        public void InflateMenu(int resId) => LayoutInflater.InflateMenu(Context, resId, menu);
        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
        internal void Select(IMenuItem item) => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(false, item));
        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
            public bool Handled { get; set; }
            public IMenuItem MenuItem { get; }
        }
    }
}

namespace Google.Android.Material.BottomNavigation
{
    public class BottomNavigationItemView : FrameLayout
    {
        internal MenuItem item;
        public BottomNavigationItemView(Context context) : base(context) { }
    }
    public class BottomNavigationView : Navigation.NavigationBarView { public BottomNavigationView(Context context) : base(context) { } }
}

namespace Google.Android.Material.Snackbar
{
    public class Snackbar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2, LengthShort = -1, LengthLong = 0;
        readonly string text;
        Snackbar(string text) { this.text = text; }
        /// <summary>
        /// View and duration are ignored. Show only hands the text to Overlays.Message, so there is
        /// no bar, timeout or dismissal as with Material's Snackbar.
        /// </summary>
        public static Snackbar Make(View view, string text, int duration) => new(text);
        public static Snackbar Make(View view, int resId, int duration) => new(view.Context.Resources.GetString(resId));
        public virtual void Show() => Overlays.Message("snackbar", text);
    }
}
