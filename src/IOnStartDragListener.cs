/*
 * Declares one callback that receives the RecyclerView view holder for which dragging starts.
 */
namespace LantaTec
{
    public interface IOnStartDragListener
    {
        void OnStartDrag(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder viewHolder);
    }
}
