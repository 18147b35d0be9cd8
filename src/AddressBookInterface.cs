/*
 * Declares a single callback that takes an integer item number and returns nothing.
 */
namespace LantaTec
{
    public interface AddressBookInterface
    {
        void hasItem(int numberOfItem);
    }
}
