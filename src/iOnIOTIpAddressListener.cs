namespace LantaTec
{
    public interface iOnIOTIpAddressListener
    {
        /// <summary>
        /// The MAC address identifies the device; isCloud tells whether it is reached remotely.
        /// </summary>
        void onIdentifyIPAddress(string macAddress, bool isCloud);
    }
}
