/*
 * Declares identify and select callbacks, each taking a MAC address as a string.
 */
namespace LantaTec
{
    public interface iOnIdentifyIOTItemListener
    {
        void onIdentifyDevice(string macAddress);

        void onSelectedDevice(string macAddress);
    }
}
