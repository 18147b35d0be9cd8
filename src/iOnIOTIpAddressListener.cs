namespace LantaTec
{
    public interface iOnIOTIpAddressListener
    {
        /// <summary>
        /// The IP address is where the device was found; isCloud tells whether it is reached remotely.
        /// </summary>
        void onIdentifyIPAddress(string ipAddress, bool isCloud);
    }
}
