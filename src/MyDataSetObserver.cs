/*
 * An adapter data observer whose change callback only passes through to the base behaviour.
 */
using Android.Runtime;
using AndroidX.RecyclerView.Widget;

namespace LantaTec
{
    public class MyDataSetObserver : AndroidX.RecyclerView.Widget.RecyclerView.AdapterDataObserver
    {
        public override void OnChanged()
        {
            base.OnChanged();
        }
    }
}
