// Stands in for the devices on the installation's LAN: home-automation controllers (HTTP) and the IoT gateway with its
// mesh (UDP 6000, TCP 7001), all on 127.0.0.1, plus a control endpoint (GET /state) for tests.

// Usage: Devices --control PORT [--controller port=P,mac=M,type=TS01|WBS|TS0X-ARM|AF927,fw=V,user=U,password=W]...
//                [--gateway CONFIG.json] [--udp 6000] [--tcp 7001]      (port 0 = any free port)
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

static class Program
{
    public static readonly object Gate = new();
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    static void Main(string[] args)
    {
        int control = 0, udp = 6000, tcp = 7001;
        string gwFile = null;
        var ctrls = new List<Controller>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--control": control = int.Parse(args[i + 1]); break;
                case "--gateway": gwFile = args[i + 1]; break;
                case "--udp": udp = int.Parse(args[i + 1]); break;
                case "--tcp": tcp = int.Parse(args[i + 1]); break;
                case "--controller": ctrls.Add(Controller.Parse(args[i + 1])); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        Gateway gw = gwFile == null ? null : JsonSerializer.Deserialize<Gateway>(File.ReadAllText(gwFile), Json);
        gw?.Start(udp, tcp);

        static int Free(int p) { if (p != 0) return p; var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        control = Free(control);
        foreach (var c in ctrls) c.port = Free(c.port);
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => { foreach (var p in ctrls.Select(c => c.port).Append(control)) k.Listen(IPAddress.Loopback, p); });
        var app = b.Build();
        app.Run(async ctx =>
        {
            var c = ctrls.FirstOrDefault(x => x.port == ctx.Connection.LocalPort);
            if (c != null) { await c.Handle(ctx); return; }
            if (ctx.Request.Path != "/state") { ctx.Response.StatusCode = 404; return; }
            string body;
            lock (Gate) body = JsonSerializer.Serialize(new { controllers = ctrls, gateway = gw }, Json);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(body);
        });
        app.Start();
        Console.WriteLine($"devices ready control={control} controllers={string.Join(",", ctrls.Select(c => c.port))}"
            + (gw == null ? "" : $" udp={udp} tcp={tcp}"));
        app.WaitForShutdown();
    }
}

// The installation's controller: probe XML, app login with a session cookie, and its home pages.
class Controller
{
    public int port;
    public string mac = "", type = "TS01", fw = "", user = "", password = "";
    public List<string> sessions = new(), requests = new();
    public List<object> logins = new();

    public static Controller Parse(string spec)
    {
        var c = new Controller();
        foreach (var kv in spec.Split(',').Select(p => p.Split('=', 2)))
            switch (kv[0])
            {
                case "port": c.port = int.Parse(kv[1]); break;
                case "mac": c.mac = kv[1]; break;
                case "type": c.type = kv[1]; break;
                case "fw": c.fw = kv[1]; break;
                case "user": c.user = kv[1]; break;
                case "password": c.password = kv[1]; break;
            }
        return c;
    }

    public async Task Handle(HttpContext ctx)
    {
        var rq = ctx.Request;
        string path = rq.Path, sid = rq.Cookies["PHPSESSID"];
        bool logged;
        lock (Program.Gate) { logged = sid != null && sessions.Contains(sid); requests.Add($"{rq.Method} {path}{(logged ? " (session)" : "")}"); }
        string type = "text/html", body;
        if (path == "/revealcode.php")
            (type, body) = ("text/xml", $"<?xml version=\"1.0\"?><device><macaddress>{mac}</macaddress><devtype>{this.type}</devtype><version>{fw}</version></device>");
        else if (path == "/loginapp.php" && rq.Method == "POST" && rq.HasFormContentType)
        {
            var form = await rq.ReadFormAsync();
            bool ok = form["password"] == password && (user == "" || form["user"] == user);
            lock (Program.Gate)
            {
                logins.Add(new { user = (string)form["user"], lingua = (string)form["Lingua"], ok });
                if (ok) sessions.Add(sid = Guid.NewGuid().ToString("N"));
            }
            if (ok) ctx.Response.Headers.SetCookie = $"PHPSESSID={sid}; path=/";
            else ctx.Response.StatusCode = 403;
            (type, body) = ("text/plain", ok ? "OK" : "invalid credentials");
        }
        else if (path is "/_TS01/main.php" or "/main.php" or "/" or "/maintenance")
            body = $"<html><head><title>{this.type} {mac} {path}</title></head><body>{this.type} {mac} firmware {fw}: {(logged ? "logged in" : "not logged in")}</body></html>";
        else (ctx.Response.StatusCode, type, body) = (404, "text/plain", "not found");
        ctx.Response.ContentType = type + "; charset=utf-8";
        await ctx.Response.WriteAsync(body);
    }
}
