// Stands in for the vendor's cloud servers (api., legacy., portal.vendor.example): HTTPS behind a CONNECT proxy, a push channel, a control port.
// Data file (--data FILE), JSON; every value is a string except "active": {"version":"234", "accounts":[{"email","name",
//  "hash" (sha256(email+password), or "password" in clear), "active":true, "tokens":[], "notifications":[{"DataNotifica":"yyyy-MM-dd HH:mm:ss",
//  "TestoNotifica","Letto":"0|1"}], "installations":[{"Impianto","Nome","MAC","IP" (controller host:port),"Tipo","Latitude","Longitude","Status",
//  "Geolocalization","Notifications","Role","UserStatus","idmasters","idmastersDescription","idslaves","idslavesDescription" (leave out when none),
//  "Password"}]}], "mesh":[{"meshid","ssid","password","macaddress"}], "systems":{"<systemId>":"<Impianto>"}}
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

// Serves the cloud paths over HTTPS on a random loopback port and the control API over plain HTTP.
// The proxy and push listeners open only after the server has started, because the proxy needs the
// HTTPS port read from the server addresses. Handlers read and change the single Data object only
// while holding a lock on it. Signed calls require the hash parameter to equal SHA-256 of the
// account hash (empty for mesh calls), ts and the salt, joined by bars. Notify writes to the push
// connections in the shared conns list, which is locked on each use.
string Opt(string n, string d = null) { int i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : d; }
string[] names = { "api.vendor.example", "legacy.vendor.example", "portal.vendor.example" };
var O = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
const string KoJ = "{\"result\":\"ko\"}";
if (Opt("--make-cert") is string mk) { MakeCert(mk); return; }
string certDir = Opt("--cert") ?? throw new ArgumentException("usage: --make-cert DIR | --cert DIR [--data FILE] [--salt S] [--proxy-port P] [--push-port Q] [--control-port R]");
if (!File.Exists(Path.Combine(certDir, "cert.pem"))) MakeCert(certDir);
string salt = Opt("--salt", "CRYPTO_SALT_PLACEHOLDER");
var data = Opt("--data") is string df ? JsonSerializer.Deserialize<Data>(File.ReadAllText(df), O) : new Data();
data.accounts.ForEach(Fix);
var conns = new List<(string tok, StreamWriter w)>();
var http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(10) };

var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "cert.pem"), Path.Combine(certDir, "key.pem"));
var b = WebApplication.CreateSlimBuilder();
b.Logging.ClearProviders();
b.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
b.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)); k.Listen(IPAddress.Loopback, int.Parse(Opt("--control-port", "0"))); });
var app = b.Build();
app.Run(async c =>
{
    string r;
    try { r = c.Request.IsHttps ? await Cloud(c) : await Control(c); }
    catch (Exception e) { c.Response.StatusCode = 500; r = "error " + e.Message; }
    Console.WriteLine($"{c.Request.Method} {c.Request.Host.Host}{c.Request.Path} -> {c.Response.StatusCode} {r}");
});
await app.StartAsync();
var ports = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.ToDictionary(a => a.StartsWith("https"), a => new Uri(a).Port);
var proxy = new TcpListener(IPAddress.Loopback, int.Parse(Opt("--proxy-port", "0")));
var push = new TcpListener(IPAddress.Loopback, int.Parse(Opt("--push-port", "0")));
proxy.Start(); push.Start();
_ = Accept(proxy, Proxy); _ = Accept(push, PushClient);
Console.WriteLine($"cloud ready proxy={((IPEndPoint)proxy.LocalEndpoint).Port} push={((IPEndPoint)push.LocalEndpoint).Port} control={ports[false]}");
await app.WaitForShutdownAsync();

void MakeCert(string dir)
{
    Directory.CreateDirectory(dir);
    using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var r = new CertificateRequest("CN=cloud stand-in", k, HashAlgorithmName.SHA256);
    var san = new SubjectAlternativeNameBuilder();
    foreach (var n in names) san.AddDnsName(n);
    r.CertificateExtensions.Add(san.Build());
    r.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var c = r.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllText(Path.Combine(dir, "cert.pem"), c.ExportCertificatePem());
    File.WriteAllText(Path.Combine(dir, "key.pem"), k.ExportPkcs8PrivateKeyPem());
}

async Task Accept(TcpListener l, Func<TcpClient, Task> f)
{
    while (true)
    {
        var c = await l.AcceptTcpClientAsync();
        _ = Task.Run(async () => { try { await f(c); } catch { } finally { c.Dispose(); } });
    }
}

// CONNECT host:443 for the cloud's names is tunnelled to the HTTPS endpoint; anything else is refused.
async Task Proxy(TcpClient c)
{
    var s = c.GetStream(); var buf = new byte[8192]; int n = 0, end;
    while ((end = HeadEnd(buf, n)) < 0) { if (n == buf.Length) return; int r = await s.ReadAsync(buf.AsMemory(n)); if (r <= 0) return; n += r; }
    var line = Encoding.ASCII.GetString(buf, 0, end).Split("\r\n")[0].Split(' ');
    var host = line.Length > 1 ? line[1].Split(':')[0].ToLowerInvariant() : "";
    if (line[0] != "CONNECT" || !names.Contains(host))
    {
        await s.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        Console.WriteLine($"{line[0]} {(line.Length > 1 ? line[1] : "")} -> 403 proxy refuses");
        return;
    }
    using var up = new TcpClient();
    await up.ConnectAsync(IPAddress.Loopback, ports[true]);
    var us = up.GetStream();
    await s.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
    await us.WriteAsync(buf.AsMemory(end, n - end));
    await Task.WhenAny(s.CopyToAsync(us), us.CopyToAsync(s));
}

static int HeadEnd(byte[] b, int n) { for (int i = 3; i < n; i++) if (b[i - 3] == 13 && b[i - 2] == 10 && b[i - 1] == 13 && b[i] == 10) return i + 1; return -1; }

// Push channel: the phone sends "TOKEN <token>\n", then receives one JSON line per push addressed to that token.
async Task PushClient(TcpClient c)
{
    var s = c.GetStream(); var rd = new StreamReader(s);
    var l = await rd.ReadLineAsync();
    if (l == null || !l.StartsWith("TOKEN ")) return;
    var e = (tok: l[6..].Trim(), w: new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" });
    lock (conns) conns.Add(e);
    Console.WriteLine($"PUSH connect {e.tok}");
    try { while (await rd.ReadLineAsync() != null) { } }
    finally { lock (conns) conns.Remove(e); Console.WriteLine($"PUSH disconnect {e.tok}"); }
}

int Notify(Account a, string text)
{
    var n = new Notif { DataNotifica = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), TestoNotifica = text };
    a.notifications.Add(n);
    var msg = JsonSerializer.Serialize(new { from = "vendor-cloud", title = "New notification", body = text, data = new { email = a.email, date = n.DataNotifica } }, O);
    int k = 0;
    lock (conns) foreach (var cn in conns) if (a.tokens.Contains(cn.tok)) try { cn.w.WriteLine(msg); k++; } catch { }
    return k;
}

async Task<string> Send(HttpContext c, int code, object body, string log)
{
    c.Response.StatusCode = code;
    if (body is byte[] z) { c.Response.ContentType = "application/zip"; await c.Response.Body.WriteAsync(z); }
    else { c.Response.ContentType = "text/html; charset=UTF-8"; await c.Response.WriteAsync((string)body ?? ""); }
    return log;
}

async Task<string> Cloud(HttpContext c)
{
    var path = c.Request.Path.Value; var host = c.Request.Host.Host;
    if (host.StartsWith("portal.") != path.StartsWith("/iot/")) return await Send(c, 404, "Not found", "not on this host");
    if (path.StartsWith("/access")) return await Access(c, path);
    if (path.StartsWith("/iot/ver") && path.EndsWith(".zip") && path[8..^4] is var v && v != "" && v.All(char.IsAsciiDigit))
        return await Send(c, 200, Zip(v), "zip ver" + v);
    var q = Q(c.Request.QueryString.Value);
    var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
    (int code, string body, string log) r;
    lock (data) r = path switch
    {
        "/sinottico2.0/API/getinfo.php" => GetInfo(q, host),
        "/sinottico2.0/API/getinfoAPP.php" => NewPlant(q),
        "/sinottico2.0/setUtentiAPP.php" => Register(q),
        "/sinottico2.0/API/setMeshInfo.php" => SetMesh(q),
        "/sinottico2.0/API/getMeshInfo.php" => GetMesh(q),
        "/sinottico2.0/API/changeplantname.php" => Rename(q),
        "/Main" => Main(form?["operation"], form?["id_impianto"]),
        "/iot/ver.php" => (200, data.version, "version " + data.version),
        _ => (404, "Not found", "unknown path")
    };
    return await Send(c, r.code, r.body, r.log);
}

static Dictionary<string, string> Q(string qs)
{
    var d = new Dictionary<string, string>();
    foreach (var p in (qs ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
    { int i = p.IndexOf('='); d[i < 0 ? p : p[..i]] = i < 0 ? "" : Uri.UnescapeDataString(p[(i + 1)..].Replace('+', ' ')); }
    return d;
}
static string G(Dictionary<string, string> q, string k) => q.GetValueOrDefault(k, "");
static string Sha(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
static string Mac(string m) => (m ?? "").Replace(":", "").Replace("-", "").ToUpperInvariant();
bool Signed(Dictionary<string, string> q, string x) => G(q, "hash") == Sha(x + "|" + G(q, "ts") + "|" + salt);
Account Acc(string e) => string.IsNullOrWhiteSpace(e) ? null : data.accounts.FirstOrDefault(a => string.Equals(a.email?.Trim(), e.Trim(), StringComparison.OrdinalIgnoreCase));
IEnumerable<Inst> All() => data.accounts.SelectMany(a => a.installations);
(int, string, string) Ok(string log) => (200, "{\"result\":\"ok\"}", log);
void Fix(Account a) { if (a.hash == null && a.password != null) a.hash = Sha(a.email.Trim() + a.password.Trim()); a.password = null; }
string Sid(string code)
{
    var s = data.systems.FirstOrDefault(kv => kv.Value == code).Key;
    if (s == null) data.systems[s = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12))] = code;
    return s;
}
string NewCode() { string c; do c = Random.Shared.Next(10000000, 100000000).ToString(); while (All().Any(i => i.Impianto == c)); return c; }

(int, string, string) GetInfo(Dictionary<string, string> q, string host)
{
    var cmd = G(q, "command"); var a = Acc(G(q, "email"));
    if (cmd == "checkuser3")
        return a == null ? (200, "{\"login\":\"KO\",\"result\":\"UserNotExists\"}", "login: no such user")
            : !Signed(q, a.hash) ? (200, "{\"login\":\"KO\",\"result\":\"AuthFail\"}", "login: bad credentials")
            : !a.active ? (200, "{\"login\":\"KO\",\"result\":\"Inactive\"}", "login: inactive")
            : (200, "{\"login\":\"OK\"}", "login ok " + a.email);
    if (a == null || !Signed(q, a.hash)) return (403, "KO", cmd + " refused: bad signature");
    switch (cmd)
    {
        case "setToken": var t = G(q, "tokenValue"); if (t != "" && !a.tokens.Contains(t)) a.tokens.Add(t); return Ok("setToken " + t);
        case "delToken": a.tokens.Remove(G(q, "tokenValue")); return Ok("delToken " + G(q, "tokenValue"));
        case "listext3":
            return (200, JsonSerializer.Serialize(a.installations.Select(i => { var n = JsonSerializer.SerializeToNode(i, O).AsObject(); n.Remove("Password"); return n; }), O), $"listext3 {a.installations.Count}");
        case "GetNotifications": return (200, string.Join(",", a.notifications.Select(n => JsonSerializer.Serialize(n, O))), $"GetNotifications {a.notifications.Count}");
        case "MarkNotificationsRead": a.notifications.ForEach(n => n.Letto = "1"); return Ok(cmd);
        case "DeleteAllNotifications": a.notifications.Clear(); return Ok(cmd);
        case "url":
            var inst = a.installations.FirstOrDefault(i => Mac(i.MAC) != "" && Mac(i.MAC) == Mac(G(q, "mac")));
            return inst == null ? (404, "{}", "url: unknown mac") : (200, JsonSerializer.Serialize(new { Url = $"https://{host}/access/{Sid(inst.Impianto)}" }, O), "url " + inst.Impianto);
    }
    return (400, "KO", "unknown command " + cmd);
}

(int, string, string) NewPlant(Dictionary<string, string> q)
{
    if (G(q, "command") != "setNewPlantCode") return (400, "KO,Unknown command", "unknown command");
    var a = Acc(G(q, "email"));
    if (a == null || !Signed(q, a.hash)) return (200, "KO,Request not authorised", "setNewPlantCode refused");
    var (t, name) = (G(q, "plantType"), G(q, "plantName").Trim());
    if (name == "" || !new[] { "0", "1", "2", "3" }.Contains(t)) return (200, "KO,Invalid plant name or type", "setNewPlantCode bad input");
    var i = new Inst { Impianto = NewCode(), Nome = name, Tipo = t, Password = G(q, "plantPassword") };
    a.installations.Add(i);
    return (200, "OK," + i.Impianto, "setNewPlantCode " + i.Impianto);
}

(int, string, string) Register(Dictionary<string, string> q)
{
    var d = new string(G(q, "data").Select(ch => (char)(ch - 1)).ToArray()); int i = d.LastIndexOf('|');
    if (G(q, "IDUtente") != "-1" || i < 1) return (200, "KO,Invalid request", "register: bad data");
    var (e, p) = (d[..i].Trim(), d[(i + 1)..].Trim());
    if (Acc(e) != null) return (200, "KO,Email already registered", "register: exists " + e);
    data.accounts.Add(new Account { email = e, name = G(q, "Nome"), hash = Sha(e + p) });
    return (200, "OK", "registered " + e);
}

(int, string, string) SetMesh(Dictionary<string, string> q)
{
    if (!Signed(q, "")) return (403, "KO", "setMeshInfo: bad signature");
    string[] p;
    try { p = new string(Encoding.UTF8.GetString(Convert.FromBase64String(G(q, "meshdata"))).Select(ch => (char)(ch - 1)).ToArray()).Split('|'); } catch { p = []; }
    if (p.Length < 4 || p[0] == "") return (200, KoJ, "setMeshInfo: bad data");
    bool had = data.mesh.RemoveAll(m => Mac(m.macaddress) == Mac(p[0])) > 0;
    data.mesh.Add(new Mesh { macaddress = p[0], ssid = p[1], password = string.Join("|", p[2..^1]), meshid = p[^1] });
    return (200, had ? "{\"result\":\"ok_overwritten\"}" : "{\"result\":\"ok\"}", "setMeshInfo " + p[0]);
}

(int, string, string) GetMesh(Dictionary<string, string> q)
{
    if (!Signed(q, "")) return (403, "KO", "getMeshInfo: bad signature");
    var m = data.mesh.FirstOrDefault(x => Mac(x.macaddress) == Mac(G(q, "macaddress2")));
    if (m == null) return (200, KoJ, "getMeshInfo: none");
    var plain = JsonSerializer.Serialize(m, new JsonSerializerOptions { IncludeFields = true });
    var enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(plain.Select(ch => (char)(ch + 1)).ToArray()));
    return (200, JsonSerializer.Serialize(new { result = "ok", data = enc }, O), "getMeshInfo " + m.macaddress);
}

(int, string, string) Rename(Dictionary<string, string> q)
{
    var a = Acc(G(q, "email"));
    if (a == null || !Signed(q, a.hash)) return (403, "KO", "changeplantname: bad signature");
    var (code, name) = (G(q, "plantCode"), G(q, "newPlantName"));
    if (code == "" || name == "" || !a.installations.Any(i => i.Impianto == code)) return (200, KoJ, "changeplantname: unknown plant");
    foreach (var i in All().Where(i => i.Impianto == code)) i.Nome = name;
    return Ok($"changeplantname {code} {name}");
}

(int, string, string) Main(string op, string id)
{
    if (op != "getSystem" && op != "getSystem2") return (400, "{\"error\":\"unknown operation\"}", "Main: bad operation");
    if (string.IsNullOrEmpty(id) || !All().Any(i => i.Impianto == id)) return (404, "{\"error\":\"unknown installation\"}", $"{op} unknown {id}");
    return (200, JsonSerializer.Serialize(new { systemId = Sid(id) }, O), $"{op} {id}");
}

// Remote access: /access/... goes to the controller of the installation named by the systemId (cookie, tokenQueryString, or first path segment).
async Task<string> Access(HttpContext c, string path)
{
    var rest = path[7..]; var prefix = "/access"; string ip;
    var seg = rest.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
    lock (data)
    {
        var sid = c.Request.Cookies["systemId"] ?? c.Request.Cookies["tokenQueryString"] ?? Q(c.Request.QueryString.Value).GetValueOrDefault("tokenQueryString");
        if (seg != null && data.systems.ContainsKey(seg)) { sid = seg; prefix += "/" + seg; rest = rest[(seg.Length + 1)..]; }
        var code = sid == null ? null : data.systems.GetValueOrDefault(sid);
        ip = All().FirstOrDefault(i => code != null && i.Impianto == code && !string.IsNullOrEmpty(i.IP))?.IP;
    }
    if (ip == null) return await Send(c, 404, "Unknown system", "access: no installation for this session");
    var url = (ip.StartsWith("http") ? ip.TrimEnd('/') : "http://" + ip) + (rest == "" ? "/" : rest) + c.Request.QueryString;
    var m = new HttpRequestMessage(new HttpMethod(c.Request.Method), url);
    var ms = new MemoryStream(); await c.Request.Body.CopyToAsync(ms);
    if (ms.Length > 0)
    {
        m.Content = new ByteArrayContent(ms.ToArray());
        if (c.Request.ContentType != null) m.Content.Headers.TryAddWithoutValidation("Content-Type", c.Request.ContentType);
    }
    if (c.Request.Headers.Cookie.Count > 0) m.Headers.TryAddWithoutValidation("Cookie", c.Request.Headers.Cookie.ToString());
    HttpResponseMessage r;
    try { r = await http.SendAsync(m); } catch (Exception e) { return await Send(c, 502, "Controller unreachable", "access: " + e.Message); }
    c.Response.StatusCode = (int)r.StatusCode;
    if (r.Content.Headers.ContentType != null) c.Response.ContentType = r.Content.Headers.ContentType.ToString();
    if (r.Headers.TryGetValues("Set-Cookie", out var sc)) c.Response.Headers.SetCookie = sc.ToArray();
    if (r.Headers.Location is Uri loc) c.Response.Headers.Location = loc.OriginalString.StartsWith("/") ? prefix + loc.OriginalString : loc.OriginalString;
    await r.Content.CopyToAsync(c.Response.Body);
    return "access -> " + url;
}

static byte[] Zip(string v)
{
    var ms = new MemoryStream();
    using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        z.CreateEntry($"ver{v}/");
        foreach (var (f, t) in new[] { ("index.html", "IoT plant"), ("helpinstaller.html", "Installer help") })
        {
            using var w = new StreamWriter(z.CreateEntry($"ver{v}/{f}").Open());
            w.Write($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{t} v{v}</title></head><body><h1>{t}</h1><p>Embedded pages version {v}</p></body></html>\n");
        }
    }
    return ms.ToArray();
}

// Control port (plain HTTP): GET /state, POST /notify?email&text, POST /installation?email (JSON body), POST /account (JSON body), POST /version?v=N.
async Task<string> Control(HttpContext c)
{
    var q = c.Request.Query; string email = q["email"], v = q["v"];
    var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
    (int, string, string) r;
    lock (data)
    {
        var a = Acc(email);
        r = (c.Request.Method, c.Request.Path.Value) switch
        {
            ("GET", "/state") => (200, State(), "state"),
            ("POST", "/notify") when a != null => (200, $"{{\"pushed\":{Notify(a, q["text"])}}}", "notify " + a.email),
            ("POST", "/installation") when a != null => AddInst(a, body),
            ("POST", "/account") => AddAccount(body),
            ("POST", "/version") when !string.IsNullOrEmpty(v) && v.All(char.IsAsciiDigit) => Ok("version " + (data.version = v)),
            _ => (404, KoJ, "unknown control request or account")
        };
    }
    var (code, text, log) = r;
    return await Send(c, code, text, log);
}

string State()
{
    var n = JsonSerializer.SerializeToNode(data, O);
    lock (conns) n["connected"] = new JsonArray(conns.Select(x => (JsonNode)x.tok).ToArray());
    return n.ToJsonString(O);
}

(int, string, string) AddInst(Account a, string body)
{
    var i = JsonSerializer.Deserialize<Inst>(body, O);
    if (string.IsNullOrEmpty(i.Impianto)) i.Impianto = NewCode();
    a.installations.RemoveAll(x => x.Impianto == i.Impianto);
    a.installations.Add(i);
    return (200, JsonSerializer.Serialize(i, O), $"installation {i.Impianto} for {a.email}");
}

(int, string, string) AddAccount(string body)
{
    var a = JsonSerializer.Deserialize<Account>(body, O);
    Fix(a);
    data.accounts.RemoveAll(x => string.Equals(x.email, a.email, StringComparison.OrdinalIgnoreCase));
    data.accounts.Add(a);
    return Ok("account " + a.email);
}

class Data { public string version = "234"; public List<Account> accounts = new(); public List<Mesh> mesh = new(); public Dictionary<string, string> systems = new(); }
class Account { public string email, name, hash, password; public bool active = true; public List<string> tokens = new(); public List<Notif> notifications = new(); public List<Inst> installations = new(); }
class Notif { public string DataNotifica, TestoNotifica, Letto = "0"; }
class Mesh { public string meshid, ssid, password, macaddress; }
class Inst
{
    public string Impianto, Nome = "", MAC = "", IP = "", Tipo = "0", Latitude = "", Longitude = "", Status = "1", Geolocalization = "0", Notifications = "1",
        Role = "1", UserStatus = "1", idmasters, idmastersDescription, idslaves, idslavesDescription, Password;
}
