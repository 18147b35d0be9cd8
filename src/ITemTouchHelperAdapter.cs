/*
 * Declares position-based move and dismiss callbacks; only the move returns a bool.
 */
namespace LantaTec
{
    public interface ITemTouchHelperAdapter
    {
        bool OnItemMove(int fromPosition, int toPosition);

        void OnItemDismiss(int position);
    }
}
