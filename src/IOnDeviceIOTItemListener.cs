/*
 * Declares two callbacks: one opens settings for a given deviceInfo, the other reloads data with
 * no arguments.
 */
namespace LantaTec
{
    public interface IOnDeviceIOTItemListener
    {
        void OnOpenSettingIOT(deviceInfo deviceInfo);
        void OnReloadData();
    }
}
