// Stands in for the maker's device-protocol library (AVEbusSharp): builds request frames, parses reply frames
// and UDP discovery replies, and raises the reply events. Written from its callers in src/.
//
// TCP frame: '$' CMD {0x1F FIELD} 0x04, UTF-8. A reply carries its request's CMD. Bools are 1/0, enums their number,
// fwVer is hex. FIELD text never holds 0x1F/0x04 (they are dropped when a frame is built).
//   request                                   reply
//   VERIFY role                               VERIFY role result mac ip   | NOCONN ip...  (AP answered by a router-joined device)
//   NODES                                     NODES count
//   LIST                                      LIST 0 ; LIST 1 role fwVer name address mac devType uabc uid alive ; LIST 2
//   CONFIRM role mac ssid pwd meshId name addr uid    CONFIRM role result uid mac meshId ssid name
//   FIX role                                  FIX role result
//   CREDCHECK ssid pwd                        CREDCHECK result code
//   ROUTER role mac ssid pwd                  ROUTER role result mac
//   SECURE pin                                SECURE result meshId ssid pwd
//   CLOUD enable host plantCode pwd flag      CLOUD result enable host plantCode pwd
//   NAME name | IDENTIFY mac | RESET mac | PONG   (no reply)
// UDP: request "ALL" or "MAC=<mac>"; reply "ROLE=GATEWAY|ROUTER;MAC=<mac>;NAME=<plant name>" (NAME last, rest of text).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AVEbusSharp
{
    public class AVEDominaPlus
    {
        // Mesh roles of both wizards and the Wi-Fi tab; the same role has the same value: node, access point (the device
        // the phone talks to), root node (the mesh root, joined to the router), and the temporary role of a router change.
        public enum MeshDevice { N = 0, Node = 0, AP = 1, WiFi = 1, ESPRESSIF_SOFTAP = 1, RN = 2, Rn = 2, DOMINA_PLUS_ROUTER = 2, RcTemp = 3 }
        public enum DeviceListStatus { First = 0, Start = 0, Item = 1, Partial = 1, End = 2, Finish = 2 }
        public enum CredentialsCheckResults { SsidFound = 0, Success = 0, SSID_NotFound = 1, Authentication_Failed = 2, GenericError = 3, ErrSsidIsApRoleName = 4, ErrSsidSizeError = 5, ErrPasswordSizeError = 6 }
        public enum IotPlant { GATEWAY = 0, ROUTER = 1 }

        public class EventArgs_MessageReceived_iot_VerifyPresenceOf : EventArgs { public MeshDevice dest; public bool result; public string macAddr = "", ipAddr = ""; }
        public class EventArgs_MessageReceived_iot_GetMeshNodesNumber : EventArgs { public int nodes; }
        public class EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer : EventArgs
        { public DeviceListStatus status; public MeshDevice meshType; public bool alive; public string fwVer, name, address, macAddr, devType, uabc, uid; }
        public class EventArgs_MessageReceived_iot_ConfirmDevice : EventArgs { public MeshDevice dest; public bool result; public string uid, macAddr, mesh_id, ssid, name; }
        public class EventArgs_MessageReceived_iot_FixDeviceAs : EventArgs { public MeshDevice dest; public bool result; }
        public class EventArgs_MessageReceived_iot_CredentialsCheck : EventArgs { public bool result; public CredentialsCheckResults check_result; }
        public class EventArgs_MessageReceived_iot_NotifyConnNotAvailable : EventArgs { public List<string> ip_addresses = new List<string>(); }
        public class EventArgs_MessageReceived_iot_RouterChange : EventArgs { public MeshDevice dest; public bool result; public string macAddr; }
        public class EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters : EventArgs { public bool result; public string meshId, ssid, password; }
        public class EventArgs_MessageReceived_iot_GetCloudParameters : EventArgs { public bool result, enable; public string plantCode, pwd, ipAddr; }

        public event EventHandler<EventArgs_MessageReceived_iot_VerifyPresenceOf> MessageReceived_iot_VerifyPresenceOf;
        public event EventHandler<EventArgs_MessageReceived_iot_GetMeshNodesNumber> MessageReceived_iot_GetMeshNodesNumber;
        public event EventHandler<EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer> MessageReceived_iot_GetDeviceListPartialAnswer;
        public event EventHandler<EventArgs_MessageReceived_iot_ConfirmDevice> MessageReceived_iot_ConfirmDevice;
        public event EventHandler<EventArgs_MessageReceived_iot_FixDeviceAs> MessageReceived_iot_FixDeviceAs;
        public event EventHandler<EventArgs_MessageReceived_iot_CredentialsCheck> MessageReceived_iot_CredentialsCheck;
        public event EventHandler<EventArgs_MessageReceived_iot_NotifyConnNotAvailable> MessageReceived_iot_NotifyConnNotAvailable;
        public event EventHandler<EventArgs_MessageReceived_iot_RouterChange> MessageReceived_iot_RouterChange;
        public event EventHandler<EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters> MessageReceived_iot_GetNetworkConfigurationParameters;
        public event EventHandler<EventArgs_MessageReceived_iot_GetCloudParameters> MessageReceived_iot_GetCloudParameters;

        // ---- shared codec (also used by the device stand-in) ----
        const char US = '\x1F';
        static string Clean(object v) => (v is bool b ? (b ? "1" : "0") : v is Enum e ? Convert.ToInt32(e).ToString() : v?.ToString() ?? "")
            .Replace(US.ToString(), "").Replace("\x04", "");
        public static byte[] Frame(string cmd, params object[] fields) => Encoding.UTF8.GetBytes("$" + string.Join(US, new[] { cmd }.Concat(fields.Select(Clean))) + "\x04");
        public static string[] Fields(byte[] frame) => Encoding.UTF8.GetString(frame).TrimEnd('\x04').TrimStart('$').Split(US);
        public static string UdpReply(IotPlant role, string mac, string name) => $"ROLE={role};MAC={mac};NAME={name}";

        public byte[] EncapsulateMessage(string command, string parameters = "") =>
            Encoding.UTF8.GetBytes("$" + command + (string.IsNullOrEmpty(parameters) ? "" : US + parameters) + "\x04");
        public byte[] CreateMessage_IOT_VerifyPresenceOf(MeshDevice dest) => Frame("VERIFY", dest);
        public byte[] CreateMessage_IOT_GetMeshNodesNumber() => Frame("NODES");
        public byte[] CreateMessage_IOT_GetDeviceList() => Frame("LIST");
        public byte[] CreateMessage_IOT_ConfirmDevice(MeshDevice dest, string mac, string ssid, string pwd, string meshId, string name, string addr, string uid) =>
            Frame("CONFIRM", dest, mac, ssid, pwd, meshId, name, addr, uid);
        public byte[] CreateMessage_IOT_FixDeviceAs(MeshDevice dest) => Frame("FIX", dest);
        public byte[] CreateMessage_IOT_CredentialsCheck(string ssid, string pwd) => Frame("CREDCHECK", ssid, pwd);
        public byte[] CreateMessage_IOT_IdentifyDevice(string mac) => Frame("IDENTIFY", mac);
        public byte[] CreateMessage_IOT_SetRouterChangeParameters(MeshDevice meshType, string mac, string ssid, string pwd) => Frame("ROUTER", meshType, mac, ssid, pwd);
        public byte[] CreateMessage_IOT_DeviceReset(string mac) => Frame("RESET", mac);
        public byte[] CreateMessage_IOT_SetPlantName(string name) => Frame("NAME", name);
        public byte[] CreateMessage_IOT_GetSecureNetworkConfigurationParameters(string pin) => Frame("SECURE", pin);
        public byte[] CreateMessage_IOT_SetCloudParameters(bool enable, string host, string plantCode, string plantPassword, bool flag) =>
            Frame("CLOUD", enable, host, plantCode, plantPassword, flag);

        public void ParseDplusCommand(byte[] message)
        {
            var f = Fields(message);
            string S(int i) => i < f.Length ? f[i] : "";
            bool B(int i) => S(i) == "1";
            int I(int i) => int.TryParse(S(i), out var n) ? n : 0;
            switch (f[0])
            {
                case "VERIFY": MessageReceived_iot_VerifyPresenceOf?.Invoke(this, new() { dest = (MeshDevice)I(1), result = B(2), macAddr = S(3), ipAddr = S(4) }); break;
                case "NOCONN": MessageReceived_iot_NotifyConnNotAvailable?.Invoke(this, new() { ip_addresses = f.Skip(1).ToList() }); break;
                case "NODES": MessageReceived_iot_GetMeshNodesNumber?.Invoke(this, new() { nodes = I(1) }); break;
                case "LIST":
                    MessageReceived_iot_GetDeviceListPartialAnswer?.Invoke(this, new()
                    {
                        status = (DeviceListStatus)I(1), meshType = (MeshDevice)I(2), fwVer = S(3), name = S(4), address = S(5),
                        macAddr = S(6), devType = S(7), uabc = S(8), uid = S(9), alive = B(10)
                    });
                    break;
                case "CONFIRM":
                    MessageReceived_iot_ConfirmDevice?.Invoke(this, new() { dest = (MeshDevice)I(1), result = B(2), uid = S(3), macAddr = S(4), mesh_id = S(5), ssid = S(6), name = S(7) });
                    break;
                case "FIX": MessageReceived_iot_FixDeviceAs?.Invoke(this, new() { dest = (MeshDevice)I(1), result = B(2) }); break;
                case "CREDCHECK": MessageReceived_iot_CredentialsCheck?.Invoke(this, new() { result = B(1), check_result = (CredentialsCheckResults)I(2) }); break;
                case "ROUTER": MessageReceived_iot_RouterChange?.Invoke(this, new() { dest = (MeshDevice)I(1), result = B(2), macAddr = S(3) }); break;
                case "SECURE": MessageReceived_iot_GetNetworkConfigurationParameters?.Invoke(this, new() { result = B(1), meshId = S(2), ssid = S(3), password = S(4) }); break;
                case "CLOUD":
                    MessageReceived_iot_GetCloudParameters?.Invoke(this, new() { result = B(1), enable = B(2), ipAddr = S(3), plantCode = S(4), pwd = S(5) });
                    break;
            }
        }

        static string Udp(string reply, string key)
        {
            int i = (reply ?? "").IndexOf(key + "=");
            if (i < 0) return "";
            i += key.Length + 1;
            int j = key == "NAME" ? -1 : reply.IndexOf(';', i);
            return j < 0 ? reply.Substring(i) : reply.Substring(i, j - i);
        }
        public IotPlant UDPListener_getMeshDeviceFromUdpReply(string reply) => Udp(reply, "ROLE") == "ROUTER" ? IotPlant.ROUTER : IotPlant.GATEWAY;
        public string UDPListener_getMacAddressFromUdpReply(string reply) => Udp(reply, "MAC");
        public string UDPListener_getPlantNameFromUdpReply(string reply) => Udp(reply, "NAME");
    }
}
