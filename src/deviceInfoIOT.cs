/*
 * Network and mesh settings of an IOT device, plus a flag for pending cloud upload.
 */
namespace LantaTec
{
    public class deviceInfoIOT
    {
        public string Ssid;
        public string Pwd;
        public string MeshID;
        public string RNMac;
        public string IpAddress;
        public bool HasRouter;
        public bool mustSendToCloud;
        public string NomeImpianto;

    }
}
