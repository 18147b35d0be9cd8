/*
 * Opens an installation's web view from the Installations tab and checks what the phone shows and
 * what the controllers and cloud recorded. Each test builds a Rig, which starts controllers from
 * spec strings, registers the account's installations with the cloud pointing at those
 * controllers, can write the address book and a settings file, and then starts a logged-in phone.
 * Tap finds an installation's row and taps it. The tests cover local and mobile-data opening, the
 * controller login form, the page's script bridge, the firmware prompt, the map and the favourite,
 * asserting on screen text, D.State() and C.Log.
 */
using System.Text.Json;
using System.Xml.Serialization;
using Xunit;

namespace LantaTec.Tests;

// Issue 7: an installation opens in the web view (locally, remotely, after the controller login), its session, map, favourite.
public class WebViewTests
{
    /// <summary>
    /// A is the MAC that the Wbs spec reports and B is used by a second controller in some tests;
    /// Wbs carries the same admin / pw1 credentials that Rig writes into the address book.
    /// </summary>
    const string A = "AA:BB:CC:00:00:01", B = "AA:BB:CC:00:00:02", Wbs = "mac=" + A + ",type=WBS,fw=600,user=admin,password=pw1";
    /// <summary>
    /// One installation in Rig's (name, type, mac, ctrl) shape: Home, type 1, MAC A, served by
    /// controller 0.
    /// </summary>
    static readonly (string, int, string, int)[] Home = { ("Home", 1, A, 0) };

    // Controllers (stubs/Devices specs), the account's installations (name, type, MAC, controller index or -1 for none),
    // a logged-in phone whose address book keeps user admin / password pw1 for each when saved, and its settings file.
    sealed class Rig : IDisposable
    {
        /// <summary>
        /// D holds the controllers, C the cloud account and P the phone; Dispose stops them in
        /// reverse order of creation.
        /// </summary>
        public readonly Devices D; public readonly Cloud C; public readonly Phone P;
        public Rig(string[] ctrls, (string name, int type, string mac, int ctrl)[] ins, bool saved = true, string settings = null, params string[] opts)
        {
            // Each spec becomes a "--controller" option pair prefixed with port=0;
            // D.Controllers[i] is then read as the i-th controller's port, so ctrl indexes in ins
            // follow the order of ctrls.
            D = new Devices(ctrls.SelectMany(s => new[] { "--controller", "port=0," + s }).ToArray());
            var list = ins.Select((x, i) => new { Impianto = "1000000" + i, Nome = x.name, MAC = x.mac, IP = "127.0.0.1:" + (x.ctrl < 0 ? 1 : D.Controllers[x.ctrl]), Tipo = x.type.ToString(), Latitude = "45.5", Longitude = "9.25" }).ToArray();
            C = new Cloud(JsonSerializer.Serialize(new { accounts = new[] { new { email = "anna@example.org", password = "secret", installations = list } } }));
            var data = Phone.NewData();
            Phone.StoreLogin(data, "anna@example.org", "secret");
            // One entry per installation, with the same id, MAC, address and type, remote
            // connection allowed and user admin / password pw1; with saved false nothing is
            // written, so the phone has no controller credentials and must show the login screen.
            if (saved)
                using (var w = new StreamWriter(Path.Combine(data, "addressbook.xml")))
                    new XmlSerializer(typeof(List<deviceInfo>)).Serialize(w, list.Select(x => new deviceInfo { Impianto = x.Impianto, MACAddress = x.MAC, LocalIpAddress = x.IP, type = int.Parse(x.Tipo), canRemoteConnect = true, username = "admin", password = "pw1" }).ToList());
            // The settings text is written as given; the tests pass newline-separated values and
            // only assert on the screens that result.
            if (settings != null) File.WriteAllText(Path.Combine(data, "settings"), settings);
            // opts go straight to the phone, for example --mobile-data, --location or --pref.
            P = new Phone(data, C, opts);
        }

        // Taps the installation's row on the Installations tab.
        public string Tap(string name)
        {
            var s = P.WaitFor($"nameText TextView \"{name}\"");
            // In the screen text each row starts with list_item_container, so splitting the part
            // before the name gives one more piece than the rows up to the tapped one. For
            // example, with the name in the second row the prefix holds two markers, which gives 3
            // pieces, and 3 - 2 = 1, the zero-based row.
            return P.Do($"row recyclerView {s[..s.IndexOf($"\"{name}\"")].Split("list_item_container").Length - 2}");
        }

        public void Dispose() { P.Dispose(); C.Dispose(); D.Dispose(); }
    }

    /// <summary>
    /// The expected title is the controller type, the MAC and the page path; MAC A is the WBS, and
    /// any other MAC is taken as the AF927 controller.
    /// </summary>
    static string Title(string mac, string page) => $"title=\"{(mac == A ? "WBS" : "AF927")} {mac} {page}\"";

    [Fact]
    public void OpenLocally_WithSavedPassword_ProbesLogsInAndShowsHomePage()
    {
        using var r = new Rig(new[] { Wbs }, Home);
        r.Tap("Home");
        var s = r.P.WaitFor(Title(A, "/main.php"));
        Assert.StartsWith("activity WebViewActivity", s);
        // The local URL uses the controller's own port and carries the GUI=akomi query.
        Assert.Contains($"webView1 WebView url=http://127.0.0.1:{r.D.Controllers[0]}/main.php?GUI=akomi", s);
        Assert.DoesNotContain("dialog", s);
        var st = r.D.State();
        // The controller recorded the probe, a login with the saved user and English language that
        // succeeded, and then a main page request carrying the session.
        Assert.Contains("GET /revealcode.php", st);
        Assert.Contains("\"user\":\"admin\",\"lingua\":\"en\",\"ok\":true", st);
        Assert.Contains("GET /main.php (session)", st);
    }

    [Fact]
    public void OpenLocally_OtherMacOtherTypeOrNoController_GiveTheError()
    {
        // There are three failing cases. Home expects MAC A but the only controller reports B,
        // Alarm has type 2 against a WBS controller, and Gone has no controller. Each one returns
        // to the tabbed screen with the same snackbar.
        using var r = new Rig(new[] { "mac=" + B + ",type=WBS,fw=600,password=pw1" }, new[] { ("Home", 1, A, 0), ("Alarm", 2, B, 0), ("Gone", 1, A, -1) });
        foreach (var name in new[] { "Home", "Alarm", "Gone" })
        {
            r.Tap(name);
            Assert.StartsWith("activity TabbedActivity", r.P.WaitFor("snackbar \"The previous connection has not finished yet\""));
        }
        // No login request reaches the controller, and the cloud log records the refused access.
        Assert.DoesNotContain("loginapp", r.D.State());
        Assert.Contains("access: Connection refused", r.C.Log.ToString());
    }

    [Fact]
    public void OpenRemotely_GoesThroughTheCloudAccess()
    {
        // With --mobile-data the phone goes through the cloud: getSystem for the installation id,
        // then loginapp.php relayed to the controller's port, and the page URL is on the cloud
        // host.
        using var r = new Rig(new[] { Wbs }, Home, opts: new[] { "--mobile-data" });
        r.Tap("Home");
        var s = r.P.WaitFor(Title(A, "/main.php"));
        Assert.Contains("url=https://api.vendor.example/access/main.php?GUI=akomi", s);
        var log = r.C.Log.ToString();
        Assert.Contains("POST api.vendor.example/Main -> 200 getSystem 10000000", log);
        Assert.Contains($"POST api.vendor.example/access/loginapp.php -> 200 access -> http://127.0.0.1:{r.D.Controllers[0]}/loginapp.php", log);
        Assert.Contains("GET /main.php (session)", r.D.State());
    }

    [Fact]
    public void ReloadingView_LocallyAndRemotely_PagesCarryTheSession()
    {
        // The same check runs once without options and once with mobile data; only the mobile-data
        // run should show the cloud serving main.php.
        foreach (var opts in new[] { new string[0], new[] { "--mobile-data" } })
        {
            // With this settings file the app opens ReloadingWebViewActivity instead of
            // WebViewActivity.
            using var r = new Rig(new[] { Wbs }, Home, settings: "True\n", opts: opts);
            r.Tap("Home");
            Assert.StartsWith("activity ReloadingWebViewActivity", r.P.WaitFor(Title(A, "/main.php")));
            Assert.Contains("GET /main.php (session)", r.D.State());
            Assert.Equal(opts.Length > 0, r.C.Log.ToString().Contains("GET api.vendor.example/access/main.php -> 200"));
        }
    }

    [Fact]
    public void ControllerLogin_FieldsByType_WrongPasswordStays_RightOneSavesAndOpens()
    {
        // Without the address book, the AF927 controller behind Alarm gets a login screen with no
        // user or password field, while the WBS behind Home shows both, plus a checked save switch
        // and a name field prefilled with Home.
        using var r = new Rig(new[] { Wbs, "mac=" + B + ",type=AF927,fw=1.0[v210.1]" }, new[] { ("Home", 1, A, 0), ("Alarm", 2, B, 1) }, saved: false);
        r.Tap("Alarm");
        var s = r.P.WaitFor("activity LoginActivity");
        Assert.StartsWith("activity LoginActivity", s);
        Assert.DoesNotContain("edUser", s);
        Assert.DoesNotContain("edPassword", s);
        r.P.Do("back");
        r.Tap("Home");
        s = r.P.WaitFor("edUser EditText");
        Assert.Contains("swSave Switch \"Save in address book\" [checked]\n  edName EditText \"Home\"", s);
        // Unchecking swSave hides edName, and checking it again brings the field back, so the name
        // typed next, Casa, is saved.
        Assert.DoesNotContain("edName", r.P.Do("check swSave"));
        r.P.Do("check swSave");
        r.P.Do("type edName Casa");
        r.P.Do("type edUser admin");
        r.P.Do("type edPassword nope");
        r.P.Do("tap loginButton");
        s = r.P.WaitFor("snackbar \"Invalid credentials\"");
        Assert.StartsWith("activity LoginActivity", s);
        // No loginButton tap follows; the test relies on the \n suffix of the typed text to submit
        // the form.
        r.P.Do("type edPassword pw1\\n");
        r.P.WaitFor(Title(A, "/main.php"));
        var book = File.ReadAllText(Path.Combine(r.P.Data, "addressbook.xml"));
        // Carriage returns are removed so the check holds with either line ending. The saved entry
        // has the name typed before the failed attempt and the password that worked.
        Assert.Contains("<friendlyDesc>Casa</friendlyDesc>\n    <password>pw1</password>\n    <username>admin</username>", book.Replace("\r", ""));
    }

    [Fact]
    public void Session_BarsFollowSettings_ScriptBridge_ExitCloses()
    {
        // With these settings the WBS page shows an exit button and the AF927 page shows neither
        // the button nor a dialog.
        using var r = new Rig(new[] { Wbs, "mac=" + B + ",type=AF927,fw=1.0[v210.1]" }, new[] { ("Home", 1, A, 0), ("Alarm", 2, B, 1) },
            settings: "False\nFalse\nTrue\nFalse\n\nTrue\nTrue\nTrue\nFalse\n0\n0\nFalse\nTrue\nFalse\n");
        r.Tap("Home");
        Assert.Contains("exitbtn Button", r.P.WaitFor(Title(A, "/main.php")));
        // The js commands call the page's script bridge: showToast shows its text as a snackbar,
        // hideBar removes the exit button, and closeWebView returns to the list so Home can be
        // tapped again.
        Assert.Contains("snackbar \"hello there\"", r.P.Do("js showToast hello there"));
        Assert.DoesNotContain("exitbtn", r.P.Do("js hideBar"));
        r.P.Do("js closeWebView");
        r.Tap("Home");
        r.P.WaitFor(Title(A, "/main.php"));
        Assert.StartsWith("activity TabbedActivity", r.P.Do("tap exitbtn"));
        r.Tap("Alarm");
        var s = r.P.WaitFor(Title(B, "/"));
        Assert.DoesNotContain("exitbtn", s);
        Assert.DoesNotContain("dialog", s);
    }

    [Fact]
    public void FirmwarePrompt_InstallIgnoreRemindLater()
    {
        // Firmware 516-2 brings up the update dialog each time Home opens. The loop tries each
        // button once and leaves with exitbtn so the next pass starts from the list.
        using var r = new Rig(new[] { "mac=" + A + ",type=WBS,fw=516-2,user=admin,password=pw1" }, Home);
        foreach (var button in new[] { "positive", "neutral", "negative" })
        {
            r.Tap("Home");
            Assert.Contains("message \"Update the web server to the latest version\"", r.P.WaitFor("dialog \"Update required\""));
            var s = r.P.Do("dialog " + button);
            Assert.DoesNotContain("dialog", s);
            // Only the positive button opens the support site in the browser.
            Assert.Equal(button == "positive", s.Contains("browser: https://support.vendor.example/"));
            r.P.Do("tap exitbtn");
        }
        // After the three buttons, DisableMessageVersion for MAC A is true in the default
        // preferences, so the last open shows no dialog even after a 300 ms wait.
        Assert.Contains($"\"DisableMessageVersion-{A}\" value=\"true\"", Phone.DefaultPrefs(r.P.Data));
        r.Tap("Home");
        r.P.WaitFor(Title(A, "/main.php"));
        Assert.DoesNotContain("dialog", r.P.Do("wait 300"));
    }

    [Fact]
    public void Map_FromReloadingView_ShowsCircleAndCamera_MovesToMeAndBack()
    {
        // Firmware 500 brings up the out-of-date message instead, and --location puts the phone at
        // 45.1, 9.9, away from the 45.5, 9.25 that Rig gives the installation.
        using var r = new Rig(new[] { "mac=" + A + ",type=WBS,fw=500,user=admin,password=pw1" }, Home, settings: "True\n", opts: new[] { "--location", "45.1,9.9" });
        r.Tap("Home");
        var s = r.P.WaitFor("dialog");
        Assert.StartsWith("activity ReloadingWebViewActivity", s);
        Assert.Contains("message \"The firmware of this home automation system is out of date.", s);
        r.P.Do("dialog neutral");
        s = r.P.Do("menu mappa_id");
        Assert.StartsWith("activity MapActivity", s);
        // The map draws a 200 m circle at the installation with the camera there at zoom 16;
        // myPlant adds a marker at the phone and moves the camera to it, and plantPlant moves it
        // back.
        Assert.Contains("circle lat/lng: (45.5,9.25) 200 m\n      camera lat/lng: (45.5,9.25) zoom 16", s);
        s = r.P.Do("tap myPlant");
        Assert.Contains("marker lat/lng: (45.1,9.9)\n      circle lat/lng: (45.5,9.25) 200 m\n      camera lat/lng: (45.1,9.9) zoom 16", s);
        Assert.Contains("camera lat/lng: (45.5,9.25) zoom 16", r.P.Do("tap plantPlant"));
    }

    [Fact]
    public void Favourite_OpensOnItsOwnAtStart()
    {
        // A FavouriteToken preference equal to MAC A makes the app open that installation at
        // start, with no tap.
        using var r = new Rig(new[] { Wbs }, Home, opts: new[] { "--pref", "FavouriteToken=" + A });
        Assert.StartsWith("activity WebViewActivity", r.P.WaitFor(Title(A, "/main.php")));
    }
}
