/*
 * Drives the Wi-Fi tab and the IoT installations against a gateway and controllers from Devices,
 * asserting on the screen, the iotbook.xml the phone keeps and the requests the gateway recorded.
 * Start launches a phone with the IoT preferences plus extra options and waits for the tabbed
 * screen. Opened waits for the embedded page URL, whose query names the address or host it opened,
 * and WriteBook puts saved plants straight into iotbook.xml. The tests cover opening by IP, the
 * LAN search, saved access-point, router and cloud plants, and updates of the embedded pages.
 */
using Xunit;

namespace LantaTec.Tests;

// Issue 10: the Wi-Fi tab and IoT plants on the gateway stand-in (UDP 6000, TCP 7001: run inside a network namespace).
public class WifiTests
{
    /// <summary>
    /// The gateway's MAC in the default description, which the search results and saved book
    /// entries are checked against.
    /// </summary>
    const string Mac = "24:0A:C4:00:00:01";

    /// <summary>
    /// The default gateway reports one plant named Casa Rossi with a mesh id and one further node.
    /// </summary>
    static Devices Gateway(string json = null) => Devices.Gateway(json ?? $"{{\"mac\":\"{Mac}\",\"plantName\":\"Casa Rossi\",\"meshId\":\"24:0a:c4:aa:bb:cc\",\"nodes\":[{{\"mac\":\"24:0A:C4:00:00:02\"}}]}}");

    static Phone Start(string data = null, Cloud cloud = null, params string[] more)
    {
        // The IoT preferences always come first, followed by the test's own options such as
        // --wifi-off.
        var p = new Phone(data, cloud, Phone.IotPrefs.Concat(more).ToArray());
        p.WaitFor("activity TabbedActivity");
        return p;
    }


    static string Opened(Phone p, string query) => p.WaitFor($"/embedded/ver234/index.html?{query}&", 20000);

    /// <summary>
    /// Each tuple becomes one deviceInfoIOT element with MAC, address, router flag and plant name;
    /// no SSID or password is written.
    /// </summary>
    static void WriteBook(string data, params (string mac, string ip, bool router, string name)[] plants) =>
        File.WriteAllText(Path.Combine(data, "iotbook.xml"), "<?xml version=\"1.0\"?><ArrayOfDeviceInfoIOT>" + string.Concat(plants.Select(x =>
            $"<deviceInfoIOT><RNMac>{x.mac}</RNMac><IpAddress>{x.ip}</IpAddress><HasRouter>{(x.router ? "true" : "false")}</HasRouter><NomeImpianto>{x.name}</NomeImpianto></deviceInfoIOT>")) + "</ArrayOfDeviceInfoIOT>");

    [Fact]
    public void ConnectToControllerAndAlarmByIp_NoControllerGivesInvalidDevice()
    {
        using var dev = new Devices("--controller", "port=0,mac=00:11:22:33:44:55,type=TS01,fw=517,user=admin,password=pw1",
            "--controller", "port=0,mac=00:11:22:33:44:66,type=AF927,fw=AF927-[v203.1]");
        using var p = Start();
        p.Do("tab navigation_wifi");
        string ts = "127.0.0.1:" + dev.Controllers[0], af = "127.0.0.1:" + dev.Controllers[1];
        // Each button asks for an address in a dialog. The TS01 then needs user and password on
        // the login screen, while the AF927 logs in with the button alone.
        p.Do("tap button_reset_webview"); p.Do("type - " + ts); p.Do("dialog positive");
        p.WaitFor("activity LoginActivity");
        p.Do("type edUser admin"); p.Do("type edPassword pw1"); p.Do("tap loginButton");
        Assert.Contains($"url=http://{ts}/main.php?", p.WaitFor("activity WebViewActivity"));
        Assert.Contains("\"ok\":true", dev.State());
        p.Do("back");
        p.Do("tap button_reset_applicazione"); p.Do("type - " + af); p.Do("dialog positive");
        p.WaitFor("activity LoginActivity"); p.Do("tap loginButton");
        Assert.Contains($"url=http://{af}/?", p.WaitFor("activity WebViewActivity"));
        p.Do("back");
        // The dialog comes prefilled with the last address used for this button. Port 1 has no
        // controller, so that address ends in the invalid-device snackbar.
        Assert.Contains($"EditText \"{ts}\"", p.Do("tap button_reset_webview"));   // prefilled from the preference
        p.Do("type - 127.0.0.1:1"); p.Do("dialog positive");
        p.WaitFor("snackbar \"Invalid device\"");
    }

    [Fact]
    public void ConnectToLocalIotPlantByIp_SavesUnknownPlant_WifiOffRefused()
    {
        using var gw = Gateway();
        using (var p = Start())
        {
            // An address that the book doesn't hold leads to the new-installation question. Once
            // it is saved, the book holds the gateway's MAC and the gateway has seen a VERIFY
            // command.
            p.Do("tab navigation_wifi"); p.Do("tap button_locale"); p.Do("type - 127.0.0.1"); p.Do("dialog positive");
            p.WaitFor("dialog \"New installation found\"");
            p.Do("dialog positive");
            Opened(p, "127.0.0.1");
            Assert.Contains($"<RNMac>{Mac}</RNMac>", p.IotBook);
            Assert.Contains("\"cmd\":\"VERIFY\"", gw.State());
            // The dialog keeps the address, so confirming again opens the plant without asking.
            p.Do("back"); p.Do("tap button_locale"); p.Do("dialog positive");   // now known: opens without asking
            Assert.DoesNotContain("New installation found", Opened(p, "127.0.0.1"));
        }
        // With --wifi-off, the tap is refused at once with the mobile data message.
        using (var p = Start(null, null, "--wifi-off"))
        {
            p.Do("tab navigation_wifi"); p.Do("tap button_locale");
            Assert.Contains("snackbar \"Mobile data is not enabled\"", p.Screen);
        }
    }

    [Fact]
    public void SearchLanListsGateway_TapSavesAndOpens_NoAnswerSaysNoneFound()
    {
        using (var gw = Gateway())
        using (var p = Start())
        {
            // The LAN search lists the gateway by plant name, address and MAC, and tapping the row
            // saves it under that name.
            p.Do("tab navigation_wifi"); p.Do("tap btnSearchImpianto");
            var s = p.WaitFor("nometxt TextView \"Casa Rossi\"");
            Assert.Contains($"IP: 127.0.0.1 Mac:{Mac}", s);
            p.Do("row RecyclerViewImpianti 0");
            p.WaitFor("dialog \"New installation found\""); p.Do("dialog positive");
            Opened(p, "127.0.0.1");
            Assert.Contains("<NomeImpianto>Casa Rossi</NomeImpianto>", p.IotBook);
        }
        using (var p = Start())
        {
            p.Do("tab navigation_wifi");
            // During the search a cancel button shows over a loading overlay, and cancel removes
            // the overlay. The second search has no gateway running, so it ends with the
            // none-found snackbar within 20 s.
            Assert.Contains("cancelButton Button", p.Do("tap btnSearchImpianto"));
            Assert.DoesNotContain("loadingOverlay", p.Do("tap cancelButton"));
            p.Do("tap btnSearchImpianto");
            p.WaitFor("snackbar \"No installation found\"", 20000);
        }
    }

    [Fact]
    public void OpenSavedIotPlants_ApAtIp_RouterByProbeOrUdp_CloudPlantThroughCloud()
    {
        var data = Phone.NewData();
        WriteBook(data, ("24:0A:C4:00:00:09", "127.0.0.3", false, "A Garage"), (Mac, "127.0.0.5", true, "B Casa"));
        using (var gw = Gateway())
        using (var p = Start(data))
        {
            p.Do("tab navigation_logout");
            p.WaitFor("nameText TextView \"B Casa - ROUTER\"");
            p.Do("row recyclerView 0");
            Opened(p, "127.0.0.3");                     // access point: opened at its IP, no probe
            p.Do("back");
            p.Do("row recyclerView 1");
            // For the router plant the saved address gets no answer, so the app searches over UDP
            // by MAC, saves the address that answers and opens there.
            Opened(p, "127.0.0.1");                     // the old IP has no gateway: found by UDP MAC=..., new IP saved
            Assert.Contains("<IpAddress>127.0.0.1</IpAddress>", p.IotBook);
            Assert.Contains($"MAC={Mac}", gw.State());
            p.Do("back");
            // The second open reaches the gateway at the saved address, which records NODES, so
            // MAC=... appears exactly once in its state.
            p.Do("row recyclerView 1");
            Opened(p, "127.0.0.1");
            var st = gw.State();
            Assert.Contains("\"cmd\":\"NODES\"", st);               // the gateway answered: no second UDP search
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(st, "MAC=" + Mac));
        }
        data = Phone.NewData();
        Phone.StoreLogin(data, "anna@example.org", "secret");
        // The cloud lists one type 3 installation with the gateway's MAC. It opens on the cloud
        // host with a hex token, and the cloud state maps that token to installation 41000001.
        using var cloud = new Cloud($"{{\"accounts\":[{{\"email\":\"anna@example.org\",\"password\":\"secret\",\"installations\":[{{\"Impianto\":\"41000001\",\"Nome\":\"Villa\",\"MAC\":\"{Mac}\",\"IP\":\"127.0.0.1\",\"Tipo\":\"3\",\"Status\":\"1\",\"Role\":\"1\",\"UserStatus\":\"1\"}}]}}]}}");
        using (var p = Start(data, cloud))
        {
            p.Do("tab navigation_logout");
            p.WaitFor("nameText TextView \"Villa\"");
            p.Do("row recyclerView 0");
            var sid = System.Text.RegularExpressions.Regex.Match(Opened(p, "api.vendor.example"), "tokenQueryString=([0-9a-f]+)&").Groups[1].Value;
            Assert.Contains($"\"{sid}\":\"41000001\"", cloud.State());
        }
    }

    [Fact]
    public void EmbeddedPages_FirstStartUnpacks_NewerPortalVersionIsDownloaded()
    {
        var data = Phone.NewData();
        using var cloud = new Cloud();
        var prefs = Path.Combine(data, "shared_prefs", "com.example.lantatec_preferences.xml");
        using (var p = Start(data, cloud))
        {
            // The first start unpacks version 234 and records PrevEmbeddedVersion 0; WaitFor is
            // given a predicate here that reads the preferences file.
            p.WaitFor(_ => File.ReadAllText(prefs).Contains("\"PrevEmbeddedVersion\">0<"));   // the first unpack is done
            Assert.Contains("appVersion TextView \"1.0 - 234\"", p.Do("tab navigation_settings"));
            Assert.True(File.Exists(Path.Combine(data, "embedded", "ver234", "index.html")));
        }
        // Posting v=235 to the cloud's version endpoint makes the next start download that version
        // into embedded/ver235 and show it on the settings tab.
        cloud.Post("/version?v=235");
        using (var p = Start(data, cloud))
        {
            p.WaitFor(_ => File.ReadAllText(prefs).Contains("\"EmbeddedVersion\">235<"));
            Assert.Contains("appVersion TextView \"1.0 - 235\"", p.Do("tab navigation_settings"));
            Assert.True(File.Exists(Path.Combine(data, "embedded", "ver235", "index.html")));
        }
    }
}
