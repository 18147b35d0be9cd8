// Stands in for the IoT gateway (the device whose access point the phone reaches, TCP 7001) and the mesh it sees,
// plus its UDP 6000 discovery answer. It answers each frame of the AVEbusSharp protocol from its own state.
using System.Net;
using System.Net.Sockets;
using System.Text;
using AVEbusSharp;
using static AVEbusSharp.AVEDominaPlus;

class Dev
{
    // role: gateway (the mesh's own access point, no router), router (root node joined to the router), node
    public string mac = "", name = "", uid = "", role = "node", address = "", devType = "IOT", uabc = "0", meshId, ssid, password;
    public int fwVer = 140, identify, resets;
    public bool alive = true, failing, silent;
}

class Cloud { public bool enable, flag; public string host = "", plantCode = "", password = ""; }

class Gateway : Dev
{
    public string plantName = "";
    public Cloud cloud = new();
    public List<Dev> nodes = new();
    public Dictionary<string, string> routers = new();   // SSIDs it sees -> password (null: it cannot join it)
    public List<object> commands = new();
    public Gateway() { role = "gateway"; }

    IEnumerable<Dev> All => nodes.Prepend(this);
    static bool Eq(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    Dev Find(string mac) => mac == "" ? this : All.FirstOrDefault(d => Eq(d.mac, mac));
    Dev Router => All.FirstOrDefault(d => d.role == "router");
    Dev Root => Router ?? (role == "gateway" && nodes.Count > 0 ? this : null);   // the mesh root
    static string RoleOf(MeshDevice m) => m switch { MeshDevice.N => "node", MeshDevice.RN => "router", _ => "gateway" };

    public void Start(int udpPort, int tcpPort)
    {
        meshId ??= ""; ssid ??= ""; password ??= "";
        foreach (var n in nodes) { n.meshId ??= meshId; n.ssid ??= ssid; n.password ??= password; }
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        new Thread(() =>
        {
            while (true) try
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                string text = Encoding.UTF8.GetString(udp.Receive(ref ep)), reply;
                lock (Program.Gate)
                {
                    commands.Add(new { cmd = "UDP", args = new[] { text } });
                    var r = Router;
                    var d = text == "ALL" ? r ?? this : text.StartsWith("MAC=") ? All.FirstOrDefault(x => Eq(x.mac, text[4..]) && (x == this || x.role == "router")) : null;
                    reply = d == null ? null : AVEDominaPlus.UdpReply(r != null ? IotPlant.ROUTER : IotPlant.GATEWAY, d.mac, plantName != "" ? plantName : d.name);   // a new plant has only device names
                }
                if (reply != null) { var b = Encoding.UTF8.GetBytes(reply); udp.Send(b, b.Length, ep); }
            }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
        var tcp = new TcpListener(IPAddress.Loopback, tcpPort);
        tcp.Start();
        new Thread(() => { while (true) { var c = tcp.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient c)
    {
        using var s = c.GetStream();
        string ip = ((IPEndPoint)c.Client.LocalEndPoint).Address.ToString();
        var pending = new List<byte>();
        var buf = new byte[4096];
        try
        {
            for (int n; (n = s.Read(buf)) > 0;)
            {
                pending.AddRange(buf.Take(n));
                for (int i; (i = pending.IndexOf(4)) >= 0;)
                {
                    var f = AVEDominaPlus.Fields(pending.Take(i + 1).ToArray());
                    pending.RemoveRange(0, i + 1);
                    List<byte[]> replies;
                    lock (Program.Gate)
                    {
                        commands.Add(new { cmd = f[0], args = f.Skip(1).ToArray() });
                        replies = silent ? new() : Handle(f, ip);
                    }
                    foreach (var r in replies) s.Write(r);
                }
            }
        }
        catch (Exception) { }
    }

    List<byte[]> Handle(string[] f, string ip)
    {
        string S(int i) => i < f.Length ? f[i] : "";
        var role = (MeshDevice)(int.TryParse(S(1), out var v) ? v : 0);
        var o = new List<byte[]>();
        void Add(string cmd, params object[] a) => o.Add(AVEDominaPlus.Frame(cmd, a));
        switch (f[0])
        {
            case "VERIFY":
                if (role == MeshDevice.AP && this.role == "router") Add("NOCONN", ip);
                else if (role == MeshDevice.RN) Add("VERIFY", role, Root != null, (Root ?? this).mac, ip);
                else Add("VERIFY", role, role == MeshDevice.N ? this.role == "node" : role == MeshDevice.AP ? this.role == "gateway" : this.role != "node", mac, ip);
                break;
            case "NODES": Add("NODES", All.Count(d => d.alive)); break;
            case "LIST":
                Add("LIST", DeviceListStatus.First);
                foreach (var d in All)
                    Add("LIST", DeviceListStatus.Item, d == this ? MeshDevice.AP : d.role == "router" ? MeshDevice.RN : MeshDevice.N,
                        d.fwVer.ToString("X2"), d.name, d.address, d.mac, d.devType, d.uabc, d.uid, d.alive);
                Add("LIST", DeviceListStatus.End);
                break;
            case "CONFIRM":
            {
                var t = All.FirstOrDefault(d => Eq(d.uid, S(8))) ?? (S(2) != "" ? Find(S(2)) : role == MeshDevice.RN ? Root : this);
                if (t?.silent == true) break;
                bool ok = t != null && t.alive;
                if (ok) (t.meshId, t.ssid, t.password, t.name, t.address, t.role) = (S(5), S(3), S(4), S(6), S(7), RoleOf(role));
                Add("CONFIRM", role, ok, S(8), t?.mac ?? S(2), S(5), S(3), S(6));
                break;
            }
            case "FIX": this.role = RoleOf(role); Add("FIX", role, true); break;
            case "CREDCHECK":
            {
                string id = S(1), pw = S(2);
                bool seen = routers.TryGetValue(id, out var rp);
                // A device already in a mesh tries to join the router; a factory-new one checks the values and looks for the
                // SSID, and reports an unseen SSID as a failed check.
                var r = meshId != "" ? (!seen ? CredentialsCheckResults.SSID_NotFound : rp == null ? CredentialsCheckResults.GenericError
                        : rp != pw ? CredentialsCheckResults.Authentication_Failed : CredentialsCheckResults.Success)
                    : id.Length is 0 or > 32 ? CredentialsCheckResults.ErrSsidSizeError : pw.Length is < 8 or > 64 ? CredentialsCheckResults.ErrPasswordSizeError
                    : id.StartsWith("AVE_", StringComparison.OrdinalIgnoreCase) ? CredentialsCheckResults.ErrSsidIsApRoleName
                    : seen ? CredentialsCheckResults.SsidFound : CredentialsCheckResults.SSID_NotFound;
                Add("CREDCHECK", meshId != "" || r != CredentialsCheckResults.SSID_NotFound, r);
                break;
            }
            case "ROUTER":
            {
                var t = S(2) != "" ? Find(S(2)) : role == MeshDevice.RN ? Root : this;
                if (t?.silent == true) break;
                bool ok = t != null && t.alive && !t.failing;
                if (ok) { (t.ssid, t.password) = (S(3), S(4)); if (t.role == "gateway" && Router == null) t.role = "router"; }   // the mesh keeps one root
                Add("ROUTER", role, ok, t?.mac ?? S(2));
                break;
            }
            case "RESET":
            {
                var t = Find(S(1));
                if (t != null) { t.resets++; (t.meshId, t.ssid, t.password, t.role) = ("", "", "", t == this ? "gateway" : "node"); }
                break;
            }
            case "IDENTIFY":
            {
                var t = Find(S(1));
                if (t != null) { t.identify++; Console.WriteLine($"identify {t.mac}: {t.name} blinks"); }
                break;
            }
            case "NAME": plantName = S(1); break;
            case "SECURE":
            {
                var p = meshId.Split(':');
                bool ok = p.Length == 6 && S(1) == p[0] + p[2] + p[4];
                Add("SECURE", ok, ok ? meshId : "", ok ? ssid : "", ok ? password : "");
                break;
            }
            case "CLOUD":
            {
                bool ok = Router != null;   // the cloud is reached through the router
                if (ok) cloud = new Cloud { enable = S(1) == "1", host = S(2), plantCode = S(3), password = S(4), flag = S(5) == "1" };
                Add("CLOUD", ok, cloud.enable, cloud.host, cloud.plantCode, cloud.password);
                break;
            }
        }
        return o;
    }
}
