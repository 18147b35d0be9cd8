/*
 * Walks the new-IoT-plant wizard against a gateway built from JSON, either an access point alone
 * or one with a router node and a plain node. The helpers build on each other: NewPlant chooses
 * IoT under Installations → New and verifies the access point, ApListed lists only the access
 * point, and AllDevices verifies the root node and waits for the full three-device list. The tests
 * go through the network name and password checks, device selection and naming, confirmation,
 * retries, the final view and the saved iotbook.xml, and read the gateway's state for the commands
 * it received.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LantaTec.Tests;

// Issue 12: the IoT wizard against the gateway stand-in (UDP 6000, TCP 7001: run inside a network namespace).
public class WizardTests
{
    /// <summary>
    /// Ap is the access point, Rn the node with the router role and Node a plain node; Mesh lists
    /// them in that order, so they show as devices 01, 02 and 03.
    /// </summary>
    const string Ap = "24:0A:C4:00:00:01", Rn = "24:0A:C4:00:00:02", Node = "24:0A:C4:00:00:03";
    /// <summary>
    /// Alone has only the access point, with no routers and no nodes.
    /// </summary>
    const string Alone = $"{{\"mac\":\"{Ap}\",\"uid\":\"1001\",\"name\":\"Luce\"}}";
    /// <summary>
    /// Mesh gives the gateway a known network CasaNet with password wifipass1, and silentNode sets
    /// the plain node's silent flag, which the retry test uses.
    /// </summary>
    static string Mesh(bool silentNode = false) => $"{{\"mac\":\"{Ap}\",\"uid\":\"1001\",\"name\":\"Luce\",\"routers\":{{\"CasaNet\":\"wifipass1\"}},\"nodes\":[" +
        $"{{\"mac\":\"{Rn}\",\"uid\":\"1002\",\"name\":\"Presa\",\"role\":\"router\"}},{{\"mac\":\"{Node}\",\"uid\":\"1003\",\"name\":\"Tenda\",\"silent\":{(silentNode ? "true" : "false")}}}]}}";


    static Phone Start(string data = null, params string[] more)
    {
        // No cloud is given, so the wizard talks only to the gateway.
        var p = new Phone(data, null, Phone.IotPrefs.Concat(more).ToArray());
        p.WaitFor("activity TabbedActivity");
        return p;
    }

    /// <summary>
    /// Regex.Escape makes what literal, so quotes, braces and brackets in JSON fragments count as
    /// plain text; matches don't overlap.
    /// </summary>
    static int Count(string s, string what) => Regex.Matches(s, Regex.Escape(what)).Count;

    // Installations tab → New → IoT, then the access point is verified.
    static void NewPlant(Phone p)
    {
        // Row 2 of the type list is the IoT choice. The access point check must report Ap's MAC in
        // parentheses before Next is tapped.
        p.Do("tab navigation_logout"); p.Do("tap btnNuovoImpianto"); p.Do("row nuovoimpianto_tipologie_list 2");
        p.Do("tap btnVerifyAP");
        Assert.Contains($"txtStatus2 TextView \"({Ap})\"", p.WaitFor("txtStatus1 TextView \"Access point found\""));
        p.Do("tap btnWIFINext");
    }

    // Other devices: the root node is verified, then every device is listed.
    // A new plant with only its access point: the device list showing it.
    static string ApListed(Phone p)
    {
        NewPlant(p);
        // btnOtherDevice2 skips the root node step and lists the devices at once.
        p.Do("tap btnOtherDevice2");
        return p.WaitFor($"Mac:{Ap}");
    }

    static string AllDevices(Phone p)
    {
        // The root node check must find Rn. The list is taken only when it shows 3 devices,
        // includes Node and the loading overlay is gone, waiting up to 15000 ms.
        p.Do("tap btnOtherDevice1"); p.Do("tap btnVerifyRN");
        Assert.Contains($"({Rn})", p.WaitFor("Root node found"));
        p.Do("tap btnRNNext"); p.Do("tap btnListDevice1");
        return p.WaitFor(s => s.Contains("Devices found: 3") && s.Contains("Mac:" + Node) && !s.Contains("loadingOverlay"), 15000, "the device list");
    }

    /// <summary>
    /// Both fields get the same text; tests that need a mismatch type txtPWD again afterwards.
    /// </summary>
    static void Passwords(Phone p, string pwd) { p.Do("type txtPWD " + pwd); p.Do("type txtPWDConfirm " + pwd); }

    [Fact]
    public void NewPlantAloneWithoutRouter_SsidRules_ConfiguredSavedAndOpened()
    {
        using var gw = Devices.Gateway(Alone);
        using var p = Start();
        var s = ApListed(p);
        Assert.Contains("txtMesh TextView \"AP\"", s);
        // btnRouter2 leads to the network name step without a router, prefilled with AVE_0001.
        p.Do("tap btnListConfirm"); p.Do("tap btnRouter2");
        Assert.Contains("txtSSID EditText \"AVE_0001\"", p.Screen);
        string Next() => p.Do("tap btnNextPWD");
        // Each fix leaves the next check failing, so every message is reached in turn. A blank
        // name fails the name check, and AVE_0001 with short fails the password check. Then
        // password1 against short gives the mismatch, and EldaDex with matching passwords gets the
        // recommended-name message. Finally AVE_0001 passes.
        p.Do("type txtSSID  "); Assert.Contains("snackbar \"Check the network name\"", Next());
        p.Do("type txtSSID AVE_0001"); Passwords(p, "short"); Assert.Contains("snackbar \"Check the password\"", Next());
        p.Do("type txtPWD password1"); Assert.Contains("snackbar \"The passwords do not match\"", Next());
        p.Do("type txtSSID EldaDex"); p.Do("type txtPWDConfirm password1"); Assert.Contains("snackbar \"Use the recommended network name\"", Next());
        p.Do("type txtSSID AVE_0001"); Next();
        p.WaitFor("Confirming the device list...");
        p.WaitFor("Confirming AP - Luce");
        // The final label can take up to 25 s; the access point stays the saved plant with
        // HasRouter false, and the gateway received the chosen name and password.
        Assert.Contains("Configuration finished. The devices are now connected to the network \"AVE_0001\"", p.WaitFor("lblFinalok", 25000));
        Assert.Contains($"<RNMac>{Ap}</RNMac>", p.IotBook);
        Assert.Contains("<HasRouter>false</HasRouter>", p.IotBook);
        Assert.Contains("\"ssid\":\"AVE_0001\",\"password\":\"password1\"", gw.State());
        p.Do("tap btnFinalAddAP");
        p.WaitFor("/embedded/ver234/index.html?127.0.0.1&", 20000);
    }

    // A brace in the network name reaches the final text; the screen answers while the device takes its role.
    [Fact]
    public void NetworkNameWithBraces_FinalViewShown_ScreenAnswersAfterTheRoleFix()
    {
        using var gw = Devices.Gateway(Alone);
        using var p = Start();
        ApListed(p);
        p.Do("tap btnListConfirm"); p.Do("tap btnRouter2");
        // The braces go through the network name into the final text unchanged.
        p.Do("type txtSSID Casa{1}"); Passwords(p, "password1");
        p.Do("tap btnNextPWD");
        p.WaitFor("Confirming AP - Luce", 15000);
        // The test waits for the gateway to record FIX without reading the screen meanwhile; after
        // a short pause the screen command must return within 2500 ms.
        Child.Until(() => gw.State().Contains("\"cmd\":\"FIX\""), "the role fix");   // no screen meanwhile
        Thread.Sleep(300);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        p.Do("screen");
        Assert.True(sw.ElapsedMilliseconds < 2500, $"the screen took {sw.ElapsedMilliseconds} ms");
        Assert.Contains("network \"Casa{1}\"", p.WaitFor("lblFinalok"));
    }

    [Fact]
    public void LeavingDuringTheAccessPointCheck_NothingIsSent()
    {
        using var gw = Devices.Gateway(Alone);
        using var p = Start();
        p.Do("tab navigation_logout"); p.Do("tap btnNuovoImpianto"); p.Do("row nuovoimpianto_tipologie_list 2");
        p.Do("tap btnVerifyAP");
        // Leaving for the Wi-Fi tab while the access point check runs closes the wizard view, and
        // 3 s later the gateway must still have no VERIFY.
        Assert.DoesNotContain("viewWIFI", p.Do("tab navigation_wifi"));
        p.Do("wait 3000");
        Assert.DoesNotContain("\"cmd\":\"VERIFY\"", gw.State());
    }

    [Fact]
    public void NewPlantWithRouterAndOtherDevices_CredentialCheck_FoundByRootNodeMac()
    {
        using var gw = Devices.Gateway(Mesh());
        // The scan offers Altro and CasaNet, and the test later picks row 0 and then row 1.
        using var p = Start(null, "--ssid", "Altro", "--ssid", "CasaNet");
        NewPlant(p);
        var s = AllDevices(p);
        // The router node shows as row 02 with its uid, name, MAC and the RN role.
        Assert.Contains("txtNum TextView \"02\"\n              txtUID TextView \"Uid:1002\"\n              imageName Button \"Presa\"\n              txtMac TextView \"Mac:24:0A:C4:00:00:02\"\n              txtMesh TextView \"RN\"", s);
        // Only the plain node can be left out, and it starts unselected, so 2 of the 3 devices are
        // selected.
        Assert.Contains("Selected: 2", s);                       // the node is left out
        p.Do("tap btnListConfirm");
        p.Do("dialog positive");                                 // "Configure the selected devices?"
        p.Do("tap btnRouter1");
        p.Do("tap btnWIFISelect"); p.Do("row list2_2X 0");
        Passwords(p, "wifipass1");
        p.Do("tap btnNextPWD");
        // The first pick is not found with these credentials, and AVE_0001 is refused by the
        // device itself as reserved. CasaNet, which the gateway knows with wifipass1, goes
        // through.
        p.WaitFor("snackbar \"The network was not found\"");
        p.Do("type txtSSID AVE_0001"); p.Do("tap btnNextPWD");
        p.WaitFor("snackbar \"This network name is reserved\"");   // the device's own check
        p.Do("tap btnWIFISelect"); p.Do("row list2_2X 1");
        Assert.Contains("txtSSID EditText \"CasaNet\"", p.Do("tap btnNextPWD"));
        p.WaitFor("Configuration finished", 30000);
        var st = gw.State();
        // There is one CONFIRM for each of the two selected devices, and FIX with argument 0 gives
        // the access point the node role.
        Assert.Equal(2, Count(st, "\"cmd\":\"CONFIRM\""));
        Assert.Contains("\"cmd\":\"FIX\",\"args\":[\"0\"]", st);   // the access point becomes a node
        p.Do("tap btnFinalAddAP");
        Assert.Contains("Installation Presa was found at 127.0.0.1", p.WaitFor("dialog \"Confirm\"", 15000));
        p.Do("dialog positive");
        p.WaitFor("/embedded/ver234/index.html?127.0.0.1&", 20000);
        Assert.Contains($"<RNMac>{Rn}</RNMac>", p.IotBook);
        Assert.Contains("<HasRouter>true</HasRouter>", p.IotBook);
        Assert.Contains($"MAC={Rn}", gw.State());
    }

    [Fact]
    public void IdentifyDevice_DeviceBlinks_ButtonDisabledFor4s_BackStepsUntilClosable()
    {
        using var gw = Devices.Gateway(Alone);
        using var p = Start();
        ApListed(p);
        // Tapping Identify disables the button at once. The gateway logs the blink and records
        // identify 1, and the button comes back within 6 s.
        Assert.Contains("imgCheck Button \"Identify\" [disabled]", p.Do("row recycler_view02_2X 0 imgCheck"));
        p.WaitFor(_ => gw.Log.ToString().Contains($"identify {Ap}: Luce blinks"), 5000, "the blink");
        Assert.Contains("\"identify\":1", gw.State());
        p.WaitFor(s => s.Contains("imgCheck Button \"Identify\"\n"), 6000, "the button back on");
        // Each back goes one wizard step back until the type list; after that the Wi-Fi view is
        // gone.
        Assert.Contains("btnOtherDevice2", p.Do("back"));
        Assert.Contains("btnVerifyAP", p.Do("back"));
        Assert.Contains("nuovoimpianto_tipologie_list", p.Do("back"));
        Assert.DoesNotContain("viewWIFI", p.Screen);
    }

    [Fact]
    public void VerifyAccessPoint_NoAnswerThenAnotherIotNetwork_NextStaysOff()
    {
        using var p = Start();
        p.Do("tab navigation_logout"); p.Do("tap btnNuovoImpianto"); p.Do("row nuovoimpianto_tipologie_list 2");
        p.Do("tap btnVerifyAP");
        // With no gateway running the check reports not found. A gateway started afterwards whose
        // device already has the router role is reported as part of another IoT network, with its
        // address. Next then keeps the Wi-Fi view.
        p.WaitFor("txtStatus1 TextView \"Access point not found\"");
        using var gw = Devices.Gateway($"{{\"mac\":\"{Ap}\",\"role\":\"router\"}}");   // a device already joined to a router
        p.Do("tap btnVerifyAP");
        Assert.Contains("txtStatus2 TextView \"(127.0.0.1)\"", p.WaitFor("The device belongs to another IoT network"));
        Assert.Contains("viewWIFI", p.Do("tap btnWIFINext"));
    }

    [Fact]
    public void RenameAndSelectDevices_NameSentInConfirm()
    {
        using var gw = Devices.Gateway(Mesh());
        using var p = Start();
        NewPlant(p);
        var s = AllDevices(p);
        // Only the plain node row has a checkbox; starting from 2 selected, three taps go 3, 2, 3,
        // so the node ends up selected.
        Assert.Equal(1, Count(s, "chkSelected"));               // only node rows can be selected
        Assert.Contains("Selected: 3", p.Do("row recycler_view02_2X 2 chkSelected"));
        Assert.Contains("Selected: 2", p.Do("row recycler_view02_2X 2 chkSelected"));
        Assert.Contains("Selected: 3", p.Do("row recycler_view02_2X 2 chkSelected"));
        // Bad/Name contains a slash and Fifteen-chars-x is 15 characters long; both get the same
        // invalid-information snackbar.
        foreach (var bad in new[] { "Bad/Name", "Fifteen-chars-x" })
        {
            Assert.Contains("dialog \"Device name\"", p.Do("row recycler_view02_2X 2 imageName"));
            p.Do("type - " + bad);
            Assert.Contains("snackbar \"Invalid information\"", p.Do("dialog positive"));
        }
        // A name with a space and a hyphen is accepted and replaces the button text.
        p.Do("row recycler_view02_2X 2 imageName"); p.Do("type - Tenda Sala-1"); p.Do("dialog positive");
        Assert.Contains("imageName Button \"Tenda Sala-1\"", p.WaitFor("Tenda Sala-1"));
        p.Do("tap btnListConfirm"); p.Do("tap btnRouter2");
        Passwords(p, "password1");
        p.Do("tap btnNextPWD");
        // The test waits for the node's CONFIRM, and the gateway state must then carry the new
        // name for Node's MAC.
        p.WaitFor(_ => gw.State().Contains($"\"cmd\":\"CONFIRM\",\"args\":[\"0\",\"{Node}\""), 10000, "the node's ConfirmDevice");
        Assert.Contains($"\"mac\":\"{Node}\",\"name\":\"Tenda Sala-1\"", gw.State());
    }

    [Fact]
    public void AddDevicesToExistingPlant_FromIotSettings_JoinsItsMesh()
    {
        var data = Phone.NewData();
        // The saved plant has its network name and password passed through Phone.Enc, a mesh id, a
        // root MAC and HasRouter true.
        File.WriteAllText(Path.Combine(data, "iotbook.xml"), $"<?xml version=\"1.0\"?><ArrayOfDeviceInfoIOT><deviceInfoIOT><Ssid>{Phone.Enc("CasaNet")}</Ssid><Pwd>{Phone.Enc("wifipass1")}</Pwd>" +
            "<MeshID>0a:0b:0c:00:00:09</MeshID><RNMac>24:0A:C4:00:00:09</RNMac><IpAddress>127.0.0.1</IpAddress><HasRouter>true</HasRouter><NomeImpianto>Casa</NomeImpianto></deviceInfoIOT></ArrayOfDeviceInfoIOT>");
        using var gw = Devices.Gateway(Alone);
        using var p = Start(data);
        p.Do("tab navigation_logout");
        p.WaitFor("Casa - ROUTER");
        // imgSettings on row 0 opens the plant's settings, where btnWizard starts adding devices
        // to it.
        p.Do("row recyclerView 0 imgSettings"); p.Do("tap btnWizard");
        p.Do("tap btnVerifyAP");
        p.WaitFor("Access point found");
        p.Do("tap btnWIFINext");
        Assert.Contains("Confirm the devices found", p.WaitFor($"Mac:{Ap}"));
        // The gateway receives the saved mesh id, network name and password along with the node
        // role, and the book still holds one plant.
        p.Do("tap btnListConfirm");                              // with a router: no SSID step
        Assert.Contains("network \"CasaNet\"", p.WaitFor("lblFinalok", 25000));
        var st = gw.State();
        Assert.Contains("\"meshId\":\"0a:0b:0c:00:00:09\",\"ssid\":\"CasaNet\",\"password\":\"wifipass1\"", st);
        Assert.Contains("\"role\":\"node\"", st);
        Assert.Equal(1, Count(p.IotBook, "<deviceInfoIOT>"));
    }

    [Fact]
    public void SilentDevice_CommandSentAgain5Times_ThenRestartsAtFirstStep()
    {
        using var gw = Devices.Gateway(Mesh(silentNode: true));
        using var p = Start();
        NewPlant(p);
        AllDevices(p);
        p.Do("row recycler_view02_2X 2 chkSelected");
        p.Do("tap btnListConfirm"); p.Do("tap btnRouter2");
        Passwords(p, "password1");
        p.Do("tap btnNextPWD");
        // The silent node doesn't answer, so the screen shows retries, and after up to 120 s the
        // problem message appears.
        p.WaitFor("Retry 1 - Confirming N - Tenda", 25000);
        p.WaitFor("A problem was detected during the configuration", 120000);
        // Node's CONFIRM appears 6 times, the first send plus 5 resends; the dialog's positive
        // button goes back to the access point step.
        Assert.Equal(6, Count(gw.State(), $"\"cmd\":\"CONFIRM\",\"args\":[\"0\",\"{Node}\""));
        Assert.Contains("btnVerifyAP Button", p.Do("dialog positive"));
    }
}
