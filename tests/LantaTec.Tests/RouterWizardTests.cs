using System.Text;
using System.Text.Json;
using Xunit;

namespace LantaTec.Tests;

// Issue 13: the router wizard (IoT settings → button_router) on the gateway stand-in (UDP 6000, TCP 7001: run inside a
// network namespace). The phone talks to the access point Ap; the plant's old router is OldNet, the new one NewNet.
public class RouterWizardTests
{
    const string Ap = "24:0A:C4:00:00:01", Rn = "24:0A:C4:00:00:02", N1 = "24:0A:C4:00:00:11", N2 = "24:0A:C4:00:00:12";


    static Devices Gateway(params object[] nodes) => Devices.Gateway(JsonSerializer.Serialize(new { mac = Ap, plantName = "Casa", meshId = "a1:b2:c3:d4:e5:f6", ssid = "OldNet", password = "oldpw1234",
            routers = new Dictionary<string, string> { ["NewNet"] = "newpw1234", ["Guest"] = null }, nodes }));

    // The plant in the IoT book, found under its root node's MAC (with a router) or the access point's, at an old IP.
    static Phone Start(bool router)
    {
        var d = Phone.NewData();
        File.WriteAllText(Path.Combine(d, "iotbook.xml"), $"<?xml version=\"1.0\"?><ArrayOfDeviceInfoIOT><deviceInfoIOT><Ssid>{Phone.Enc("OldNet")}</Ssid><Pwd>{Phone.Enc("oldpw1234")}</Pwd><MeshID>a1:b2:c3:d4:e5:f6</MeshID><RNMac>{(router ? Rn : Ap)}</RNMac><IpAddress>127.0.0.5</IpAddress><HasRouter>{(router ? "true" : "false")}</HasRouter><NomeImpianto>Casa</NomeImpianto></deviceInfoIOT></ArrayOfDeviceInfoIOT>");
        var p = new Phone(d, null, Phone.IotPrefs.Concat(new[] { "--ssid", "Other", "--ssid", "NewNet" }).ToArray());
        p.WaitFor("activity TabbedActivity");
        p.Do("tab navigation_logout");
        p.WaitFor("nameText TextView \"Casa");
        return p;
    }

    // From the plant's IoT settings through the wizard's first views to the network view, the access point verified.
    static void ToNetwork(Phone p, bool more, string label, string title)
    {
        Assert.Contains($"button_router Button \"{label}\"", p.Do("row recyclerView 0 imgSettings"));
        Assert.Contains($"includeTitolo TextView \"{title}\"", p.Do("tap button_router"));
        p.Do(more ? "tap btnViewBeginYes" : "tap btnViewBeginNo");
        p.Do("tap btnViewProgrammazioneNo");
        p.Do("tap btnViewProgrammazioneVerifica");
        Assert.Contains($"txtLabelAvvertenze4 TextView \"({Ap})\"", p.WaitFor("Connected to the device"));
        Assert.Contains("layoutViewSSID", p.Do("tap btnWIFINext"));
    }

    // The plant's root node answers up to the network view, then goes away.
    static Phone GoneOnTheNetworkView()
    {
        var gw = Gateway(new { mac = Rn, name = "Root", uid = "2", role = "router" });
        var p = Start(true);
        ToNetwork(p, true, "Change router", "Change router");
        gw.Dispose();
        return p;
    }

    static string Network(Phone p, string ssid, string pwd, string confirm = null)
    {
        p.Do("type txtSSID " + ssid); p.Do("type txtPWD " + pwd); p.Do("type txtPWDConfirm " + (confirm ?? pwd));
        return p.Do("tap btnViewSSIDContinua");
    }


    // The frames of one command the gateway received, their fields joined by commas.
    static List<string> Sent(Devices gw, string cmd) => JsonDocument.Parse(gw.State()).RootElement.GetProperty("gateway").GetProperty("commands")
        .EnumerateArray().Where(c => c.GetProperty("cmd").GetString() == cmd)
        .Select(c => string.Join(",", c.GetProperty("args").EnumerateArray().Select(a => a.GetString()))).ToList();

    [Fact]
    public void ChangeRouter_NodesThenRootThenAccessPoint_FailedDeviceListed_BookSaved_PlantFound()
    {
        using var gw = Gateway(new { mac = Rn, name = "Root", uid = "2", role = "router" }, new { mac = N1, name = "Luce", uid = "11", failing = true });
        using var p = Start(true);
        ToNetwork(p, true, "Change router", "Change router");
        p.Do("tap btnViewSSIDList");
        Assert.Contains("txtSSID EditText \"NewNet\"", p.Do("row listViewDlg 1"));   // from the Wi-Fi scan
        Network(p, "NewNet", "newpw1234");
        p.WaitFor("loadingMessage TextView \"Updating deviceN\\n33%\"", 20000);
        var s = p.WaitFor("layoutViewFinal", 20000);
        Assert.Contains($"connected to \"NewNet\".\\nThese devices could not be updated:{N1}\"", s);
        Assert.Equal(new[] { $"0,{N1},NewNet,newpw1234", "2,,NewNet,newpw1234", "3,,NewNet,newpw1234" }, Sent(gw, "ROUTER"));
        Assert.Matches($@"<Ssid>{Phone.Enc("NewNet")}</Ssid>\s*<Pwd>{Phone.Enc("newpw1234")}</Pwd>\s*<MeshID>a1:b2:c3:d4:e5:f6</MeshID>\s*<RNMac>{Rn}</RNMac>\s*<IpAddress>127.0.0.5</IpAddress>\s*<HasRouter>true</HasRouter>", p.IotBook);
        p.Do("tap btnViewFinalVerifica");
        Assert.Contains("It now has the address 127.0.0.1", p.WaitFor("dialog \"New IP address\""));
        Assert.Contains("MAC=" + Rn, Sent(gw, "UDP"));
        Assert.Contains("<IpAddress>127.0.0.1</IpAddress>", p.IotBook);
        p.Do("dialog positive");
        p.WaitFor("url=file://" + p.Data + "/embedded/ver234/index.html?127.0.0.1&");
    }

    [Fact]
    public void SetRouter_EachRefusalItsMessage_OldFirmwareStopsBeforeSendingAndResetsAll()
    {
        using var gw = Gateway(new { mac = N1, name = "Luce", uid = "11", fwVer = 0x50 });
        using var p = Start(false);
        ToNetwork(p, false, "Router credentials", "Router set-up");
        Assert.Contains("snackbar \"Enter network name and password\"", Network(p, "", "newpw1234"));
        Assert.Contains("snackbar \"The password must be 8 to 63 characters long\"", Network(p, "NewNet", "short"));
        Assert.Contains("snackbar \"This network name is reserved\"", Network(p, "Eldadex", "newpw1234"));
        Assert.Contains("snackbar \"The passwords do not match\"", Network(p, "NewNet", "newpw1234", "newpw1235"));
        Network(p, "NewNet", "wrongpw12");
        p.WaitFor("snackbar \"Wrong Wi-Fi password\"");
        Network(p, "Nowhere", "newpw1234");
        p.WaitFor("snackbar \"Wi-Fi network not found\"");
        Network(p, "Guest", "newpw1234");
        p.WaitFor("snackbar \"Error while sending the credentials\"");
        Network(p, " NewNet", " newpw1234");                       // checked as trimmed, as it is programmed
        p.WaitFor("message \"1 of 2 devices could not be updated\"");
        Assert.Equal("NewNet,newpw1234", Sent(gw, "CREDCHECK").Last());
        Assert.Empty(Sent(gw, "ROUTER"));
        Assert.DoesNotContain("includeTitolo", p.Do("dialog positive"));
        p.WaitFor(_ => Sent(gw, "RESET").Count == 2, 5000, "the resets");
        Assert.Equal(new[] { N1, Ap }, Sent(gw, "RESET"));
    }

    // The device goes away on the network view; two keep-alives (20 s apart) find the socket dead, then the root-node
    // check fails to connect twice and says so.
    [Fact]
    public void RootNodeCheckRetried_ThenTheRootNodeErrorShown()
    {
        using var p = GoneOnTheNetworkView();
        Thread.Sleep(42000);
        Network(p, "NewNet", "newpw1234");
        p.WaitFor("snackbar \"The device answered with an error\"", 10000);
    }

    [Fact]
    public void LeavingDuringTheAccessPointCheck_NothingIsSent()
    {
        using var gw = Gateway();
        using var p = Start(true);
        p.Do("row recyclerView 0 imgSettings"); p.Do("tap button_router"); p.Do("tap btnViewBeginNo"); p.Do("tap btnViewProgrammazioneNo");
        p.Do("tap btnViewProgrammazioneVerifica");
        Assert.DoesNotContain("layoutAPEnd", p.Do("tab navigation_wifi"));
        p.Do("wait 3000");
        Assert.Empty(Sent(gw, "VERIFY"));
    }

    [Fact]
    public void SilentSocket_ErrorDialogResetsTheDevicesStillQueuedAndCloses()
    {
        using var gw = Gateway(new { mac = N1, name = "Luce", uid = "11", silent = true }, new { mac = N2, name = "Presa", uid = "12" });
        using var p = Start(false);
        ToNetwork(p, true, "Router credentials", "Router set-up");
        Network(p, "NewNet", "newpw1234");
        Assert.Contains("message \"The device does not answer\"", p.WaitFor("dialog \"Attenzione\"", 28000));
        Assert.Equal(new[] { $"0,{N1},NewNet,newpw1234" }, Sent(gw, "ROUTER"));
        Assert.DoesNotContain("includeTitolo", p.Do("dialog positive"));
        p.WaitFor(_ => Sent(gw, "RESET").Count == 2, 5000, "the resets");
        Assert.Equal(new[] { N2, Ap }, Sent(gw, "RESET"));
    }

    // The device goes away on the network view: Continue again writes to the dropped connection without a crash.
    [Fact]
    public void DeviceGoneOnTheNetworkView_ContinueAgain_NoCrash()
    {
        using var p = GoneOnTheNetworkView();
        Network(p, "NewNet", "newpw1234");
        p.Do("wait 1000");
        Assert.Contains("layoutViewSSID", Network(p, "NewNet", "newpw1234"));
    }
}
