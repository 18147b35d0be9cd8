/*
 * Lets a RecyclerView reorder rows by vertical drag and forwards each accepted move to the
 * adapter.
 */
using Android.Graphics;
using AndroidX.RecyclerView.Widget;

namespace LantaTec
{
    public class SimpleItemTouchHelperCallback : AndroidX.RecyclerView.Widget.ItemTouchHelper.Callback
	{
		private readonly ITemTouchHelperAdapter _mAdapter;

		public SimpleItemTouchHelperCallback(ITemTouchHelperAdapter adapter)
		{
			_mAdapter = adapter;
		}

		public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
		{
			// Swipe flags are 0, so user swipes are disabled and no gesture reaches OnSwiped.
			return MakeMovementFlags(ItemTouchHelper.Up | ItemTouchHelper.Down, 0);
		}

		public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
		{
			// A drag across different view types is refused, and the adapter is not told about it.
			if (viewHolder.ItemViewType != target.ItemViewType)
			{
				return false;
			}

			_mAdapter.OnItemMove(viewHolder.AdapterPosition, target.AdapterPosition);
			return true;
		}
		public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
		{
			_mAdapter.OnItemDismiss(viewHolder.AdapterPosition);
		}
	}
}
