// Test harness: the app on the phone stand-in (stubs/Host) and the cloud and devices stand-ins, each a child process
// started from its built dll; every child is killed when disposed and, at the latest, when the test run ends.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaTec.Tests;

public static class Child
{
    static readonly List<Process> all = new();
    // The stand-ins are built with the tests' configuration: bin/<Config>/net10.0/.
    static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
    static readonly string Runs = Path.Combine(Path.GetTempPath(), "lantatec-tests", Environment.ProcessId.ToString());
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static Child() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (all) foreach (var p in all) Kill(p);
        try { Directory.Delete(Runs, true); } catch (IOException) { }
    };

    static string FindRoot(string d) => File.Exists(Path.Combine(d, "LantaTec.csproj")) ? d : FindRoot(Path.GetDirectoryName(d.TrimEnd('/')) ?? throw new DirectoryNotFoundException("repo root"));
    public static string Folder(string kind) => Directory.CreateDirectory(Path.Combine(Runs, kind + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public static Process Start(string name, IEnumerable<string> args, IDictionary<string, string> env = null)
    {
        var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        si.ArgumentList.Add(Path.Combine(Root, "stubs", name, "bin", Config, "net10.0", name + ".dll"));
        foreach (var a in args) si.ArgumentList.Add(a);
        foreach (var k in new[] { "HTTPS_PROXY", "HTTP_PROXY", "https_proxy", "http_proxy", "NO_PROXY", "no_proxy", "SSL_CERT_FILE" }) si.Environment.Remove(k);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) si.Environment[k] = v;
        var p = Process.Start(si);
        lock (all) all.Add(p);
        return p;
    }

    public static void Kill(Process p) { try { if (!p.HasExited) p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { } }

    public static void Drain(StreamReader r, StringBuilder log) => Task.Run(() => { for (string l; (l = r.ReadLine()) != null;) lock (log) log.AppendLine(l); });

    // Reads stdout up to the line holding marker (the stand-in's ready line); the rest of its output goes to log.
    public static string Ready(Process p, string marker, StringBuilder log)
    {
        Drain(p.StandardError, log);
        var t = Task.Run(() => { for (string l; (l = p.StandardOutput.ReadLine()) != null;) if (l.Contains(marker)) return l; return null; });
        if (!t.Wait(60000) || t.Result == null) { Kill(p); throw new XunitException($"no '{marker}' line; log:\n{Tail(log)}"); }
        Drain(p.StandardOutput, log);
        return t.Result;
    }

    public static int Port(string line, string key) => int.Parse(Regex.Match(line, key + @"=(\d+)").Groups[1].Value);
    public static void Until(Func<bool> ok, string what)
    {
        for (var end = DateTime.Now.AddSeconds(15); !ok(); Thread.Sleep(100)) if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
    }
    public static string Tail(StringBuilder log) { lock (log) return log.Length > 4000 ? log.ToString()[^4000..] : log.ToString(); }
    public static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false });
    public static string Get(int port, string path) => Http.GetStringAsync($"http://127.0.0.1:{port}{path}").Result;
    public static string Post(int port, string path, string body = "") => Http.PostAsync($"http://127.0.0.1:{port}{path}", new StringContent(body)).Result.Content.ReadAsStringAsync().Result;
}

// The cloud stand-in with the given data (JSON, see stubs/Cloud/Program.cs); Env and the push channel go to the Phone.
public sealed class Cloud : IDisposable
{
    static readonly object certGate = new();
    public static readonly string CertDir = Path.Combine(AppContext.BaseDirectory, "cloud-cert");
    readonly Process p;
    public readonly StringBuilder Log = new();
    public int Proxy { get; }
    public int Push { get; }
    public int Control { get; }

    public Cloud(string dataJson = null)
    {
        lock (certGate) if (!File.Exists(Path.Combine(CertDir, "cert.pem"))) Child.Start("Cloud", new[] { "--make-cert", CertDir }).WaitForExit();
        var args = new List<string> { "--cert", CertDir };
        if (dataJson != null) { var f = Path.Combine(Child.Folder("cloud"), "cloud.json"); File.WriteAllText(f, dataJson); args.AddRange(new[] { "--data", f }); }
        p = Child.Start("Cloud", args);
        var l = Child.Ready(p, "cloud ready", Log);
        (Proxy, Push, Control) = (Child.Port(l, "proxy"), Child.Port(l, "push"), Child.Port(l, "control"));
    }

    public Dictionary<string, string> Env => new()
    {
        ["HTTPS_PROXY"] = "http://127.0.0.1:" + Proxy, ["HTTP_PROXY"] = "http://127.0.0.1:" + Proxy,
        ["NO_PROXY"] = "127.0.0.1,localhost", ["SSL_CERT_FILE"] = Path.Combine(CertDir, "cert.pem")
    };
    public string State() => Child.Get(Control, "/state");
    public string Post(string pathAndQuery, string body = "") => Child.Post(Control, pathAndQuery, body);
    // Stops the cloud's process without closing its ports: requests then go unanswered.
    public void Pause() => Process.Start("kill", $"-STOP {p.Id}").WaitForExit();
    public void Dispose() => Child.Kill(p);
}

// The devices stand-in with its options (see stubs/Devices/Program.cs); Controllers are the controllers' HTTP ports.
public sealed class Devices : IDisposable
{
    readonly Process p;
    public readonly StringBuilder Log = new();
    public int Control { get; }
    public int[] Controllers { get; }

    public Devices(params string[] args)
    {
        p = Child.Start("Devices", args);
        var l = Child.Ready(p, "devices ready", Log);
        Control = Child.Port(l, "control");
        Controllers = Regex.Match(l, @"controllers=([\d,]*)").Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    }

    public string State() => Child.Get(Control, "/state");
    public void Dispose() => Child.Kill(p);

    // The IoT gateway stand-in set up from its JSON config (see stubs/Devices/Gateway.cs).
    public static Devices Gateway(string json)
    {
        var f = Path.Combine(Child.Folder("gw"), "gw.json");
        File.WriteAllText(f, json);
        return new Devices("--gateway", f);
    }
}

// The app on the phone stand-in: Do sends a command and returns the screen that follows (text up to "==").
public sealed class Phone : IDisposable
{
    readonly Process p;
    readonly BlockingCollection<string> screens = new();
    public readonly StringBuilder Log = new();
    public string Data { get; }
    public string Screen { get; private set; }

    public static string NewData() => Child.Folder("phone");
    // Points the app's fixed device addresses (access point, discovery) at the stand-ins on 127.0.0.1.
    public static readonly string[] IotPrefs = { "--pref", "directConnectionLocaleIp=127.0.0.1", "--pref", "directConnectionMulticastIp=127.0.0.1" };
    // A text as the IoT book stores credentials: each character shifted +1, then base64.
    public static string Enc(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s.Select(c => (char)(c + 1)).ToArray()));
    public string IotBook { get { var f = Path.Combine(Data, "iotbook.xml"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }
    // The app's default shared preferences file as written.
    public static string DefaultPrefs(string data) => File.ReadAllText(Directory.GetFiles(Path.Combine(data, "shared_prefs"), "*_preferences.xml")[0]);
    public static string Sha256(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    // A stored login, as AddressBookManager.SaveAuthinfo writes it (the hash is sha256(email + password)).
    public static void StoreLogin(string data, string email, string password)
    {
        using var w = new StringWriter();
        new XmlSerializer(typeof(authInfo)).Serialize(w, new authInfo { username = email, hash = Sha256(email + password) });
        File.WriteAllText(Path.Combine(data, "credentials.xml"), w + "\n");
    }

    public Phone(string data = null, Cloud cloud = null, params string[] options)
    {
        Data = data ?? NewData();
        var args = new List<string> { "--data", Data };
        if (cloud != null) args.AddRange(new[] { "--push-channel", "127.0.0.1:" + cloud.Push });
        p = Child.Start("Host", args.Concat(options), cloud?.Env);
        Child.Drain(p.StandardError, Log);
        Task.Run(() =>
        {
            var sb = new StringBuilder();
            for (string l; (l = p.StandardOutput.ReadLine()) != null;) { sb.Append(l).Append('\n'); if (l == "==") { screens.Add(sb.ToString()); sb.Clear(); } }
            screens.CompleteAdding();
        });
        Next();
    }

    string Next()
    {
        if (!screens.TryTake(out var s, 60000)) throw new XunitException("the phone gave no screen; log:\n" + Child.Tail(Log));
        if (s.StartsWith("! crash")) throw new XunitException("the app crashed: " + s + "log:\n" + Child.Tail(Log));
        return Screen = s;
    }

    public string Do(string command)
    {
        try { p.StandardInput.WriteLine(command); p.StandardInput.Flush(); } catch (IOException) { }
        return Next();
    }

    public string WaitFor(string text, int timeoutMs = 15000) => WaitFor(s => s.Contains(text), timeoutMs, text);

    // Polls with `screen` until the screen satisfies ok.
    public string WaitFor(Func<string, bool> ok, int timeoutMs = 15000, string what = "the condition")
    {
        var sw = Stopwatch.StartNew();
        while (!ok(Screen))
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new XunitException($"timed out waiting for {what}; screen:\n{Screen}log:\n{Child.Tail(Log)}");
            Thread.Sleep(100);
            Do("screen");
        }
        return Screen;
    }

    public void Dispose()
    {
        try { p.StandardInput.WriteLine("quit"); p.StandardInput.Flush(); p.WaitForExit(3000); } catch (IOException) { }
        Child.Kill(p);
    }
}
