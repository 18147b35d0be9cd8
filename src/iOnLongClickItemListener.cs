/*
 * Declares only the long-click callback, with the same signature as the one in
 * iOnClickItemListener.
 */
namespace LantaTec
{
    public interface iOnLongClickItemListener
    {
        void OnLongClickItem(int tag);

    }
}
