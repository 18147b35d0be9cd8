/*
 * Declares click and long-click callbacks that each receive one integer tag.
 */
namespace LantaTec
{
    public interface iOnClickItemListener
    {
        void OnClickItem(int tag);

        void OnLongClickItem(int tag);
    }
}
