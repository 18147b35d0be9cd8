/*
 * Drives the phone app through the IoT plant settings screen and checks what the screen shows and
 * what gets written. Rec and Data build an iotbook.xml of plant records in a new data folder, Inst
 * and Account build the cloud account JSON, and Gateway builds a Devices gateway from the plant's
 * MAC, mesh id, credentials and a role. Start stores a login only when a cloud is given, then
 * opens the tab listing plants. Open then taps one row's settings icon. Each test reads back the
 * screen dump, the IoT book, the gateway state or the cloud state.
 */
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace LantaTec.Tests;

// Issue 11: the settings of an IoT plant, on the gateway stand-in (UDP 6000, TCP 7001: run inside a network namespace).
public class IotSettingsTests
{
    /// <summary>
    /// Mac is the MAC the gateway answers with, and Mac2 belongs to a second plant. Mesh is shared
    /// by the full records and the gateway, so a right PIN can be checked against it.
    /// </summary>
    const string Mac = "24:0A:C4:00:00:01", Mac2 = "24:0A:C4:00:00:02", Mesh = "a1:b2:c3:d4:e5:f6";

    // An IoT book record; full: with the mesh credentials (a plant set up from this phone), else saved from a search.
    static string Rec(string mac, string ip, bool router, string name, bool full = false) =>
        $"<deviceInfoIOT>{(full ? $"<Ssid>{Phone.Enc("MeshNet")}</Ssid><Pwd>{Phone.Enc("meshpw123")}</Pwd><MeshID>{Mesh}</MeshID>" : "")}<RNMac>{mac}</RNMac><IpAddress>{ip}</IpAddress><HasRouter>{(router ? "true" : "false")}</HasRouter><NomeImpianto>{name}</NomeImpianto></deviceInfoIOT>";
    /// <summary>
    /// Each call gets a new folder from Phone.NewData and overwrites its iotbook.xml with the
    /// records in the given order, inside one array element.
    /// </summary>
    static string Data(params string[] recs)
    {
        var d = Phone.NewData();
        File.WriteAllText(Path.Combine(d, "iotbook.xml"), "<?xml version=\"1.0\"?><ArrayOfDeviceInfoIOT>" + string.Concat(recs) + "</ArrayOfDeviceInfoIOT>");
        return d;
    }
    static string Inst(string code, string name, string mac) => $"{{\"Impianto\":\"{code}\",\"Nome\":\"{name}\",\"MAC\":\"{mac}\",\"IP\":\"127.0.0.1\",\"Tipo\":\"3\"}}";
    /// <summary>
    /// more is spliced after the accounts array, so a test can add a top-level key such as the mesh
    /// backup. The login is the one Start stores.
    /// </summary>
    static string Account(string insts, string more = "") => $"{{\"accounts\":[{{\"email\":\"anna@example.org\",\"password\":\"secret\",\"installations\":[{insts}]}}]{more}}}";

    /// <summary>
    /// role defaults to gateway. Tests pass router where the plant must be joined to a router, as
    /// the cloud-code test needs.
    /// </summary>
    static Devices Gateway(string role = "gateway") => Devices.Gateway($"{{\"mac\":\"{Mac}\",\"plantName\":\"Casa\",\"meshId\":\"{Mesh}\",\"ssid\":\"MeshNet\",\"password\":\"meshpw123\",\"role\":\"{role}\"}}");

    /// <summary>
    /// After TabbedActivity shows, it switches to navigation_logout and waits for at least one
    /// imgSettings, so the rows exist before Open reads them.
    /// </summary>
    static Phone Start(string data, Cloud cloud = null, params string[] more)
    {
        if (cloud != null) Phone.StoreLogin(data, "anna@example.org", "secret");
        var p = new Phone(data, cloud, Phone.IotPrefs.Concat(more).ToArray());
        p.WaitFor("activity TabbedActivity");
        p.Do("tab navigation_logout");
        p.WaitFor("imgSettings");
        return p;
    }

    static string Open(Phone p, string name)
    {
        // Waits for a row whose name starts with the given text, then collects every row name on
        // that screen in list order.
        var rows = Regex.Matches(p.WaitFor("nameText TextView \"" + name), "nameText TextView \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
        // The row index is the position of the first name starting with name. A prefix lets a row
        // such as "Orto Blu - ROUTER" still match.
        return p.Do($"row recyclerView {rows.FindIndex(n => n.StartsWith(name))} imgSettings");
    }

    /// <summary>
    /// Buttons and the info dialog follow whichever record is found. A local address-book entry
    /// shows dashes. A searched record disables register and wizard. A cloud plant missing from the
    /// book uses the cloud mesh backup, and one without a backup disables the router button.
    /// </summary>
    [Fact]
    public void OpenSettings_ButtonsFromRecord_RecordFromBookOrCloudBackup()
    {
        // The backup's macaddress is Mac2 without colons, yet the dialog shows it as Mac2, so it
        // is matched to B Villa only; C Orto gets nothing.
        var backup = $",\"mesh\":[{{\"meshid\":\"{Mesh}\",\"ssid\":\"MeshNet\",\"password\":\"meshpw123\",\"macaddress\":\"240AC4000002\"}}]";
        using var cloud = new Cloud(Account(Inst("41000001", "B Villa", Mac2) + "," + Inst("41000002", "C Orto", "24:0A:C4:00:00:03"), backup));
        var data = Data(Rec(Mac, "127.0.0.1", false, "A Casa"));
        File.WriteAllText(Path.Combine(data, "addressbook.xml"), "<ArrayOfDeviceInfo><deviceInfo><type>3</type><MACAddress>24:0A:C4:00:00:09</MACAddress><friendlyDesc>D Serra</friendlyDesc></deviceInfo></ArrayOfDeviceInfo>");
        using var p = Start(data, cloud);
        Open(p, "D Serra");          // a local entry with no plant and no IoT record
        Assert.Contains("message \"SSID: -\\nMeshID: -\\nMACAddress: 24:0A:C4:00:00:09", p.Do("tap button_nomeimpianto"));
        p.Do("dialog positive"); p.Do("back");
        var s = Open(p, "A Casa");   // saved from a search: no code, no owner yet
        Assert.Contains("btnCreateCodeyDomains Button \"Register installation\" [disabled]", s);
        Assert.Contains("btnWizard Button \"Configure devices\" [disabled]", s);
        Assert.Contains("button_proprietario Button", s);
        // The newline right after the label proves no [disabled] marker follows.
        Assert.Contains("button_router Button \"Router credentials\"\n", s);
        p.Do("back");
        s = Open(p, "B Villa");      // not in the book: the cloud backup
        Assert.Contains("btnWizard Button \"Configure devices\"\n", s);
        Assert.DoesNotContain("button_proprietario", s);
        Assert.Contains("button_router Button \"Change router\"\n", s);
        Assert.Contains($"SSID: MeshNet\\nMeshID: {Mesh}\\nMACAddress: {Mac2}", p.Do("tap button_nomeimpianto"));
        p.Do("dialog positive"); p.Do("back");
        Assert.Contains("button_router Button \"Router credentials\" [disabled]", Open(p, "C Orto"));   // no backup stored
    }

    /// <summary>
    /// A name with a slash and a 15-character name are both refused. A valid rename reaches the
    /// gateway and the book, and also the cloud for a cloud installation. With mobile data instead
    /// of Wi-Fi the button refuses at once.
    /// </summary>
    [Fact]
    public void Rename_SentToGatewaySavedInBookAndCloud_BadNamesAndNoWifiRefused()
    {
        using var gw = Gateway("router");
        using var cloud = new Cloud(Account(Inst("41000001", "B Villa", Mac2)));
        using (var p = Start(Data(Rec(Mac, "127.0.0.5", true, "A Casa", true), Rec(Mac2, "127.0.0.1", true, "B Villa", true)), cloud))
        {
            // Opens the rename dialog, types into the focused field ("-") and confirms.
            void Rename(string name) { p.Do("tap button_friendlyname"); p.Do("type - " + name); p.Do("dialog positive"); }
            Open(p, "A Casa");
            Rename("Bad/Name");
            Assert.Contains("snackbar \"Invalid installation name\"", p.Screen);
            Rename("Fifteen chars 1");
            Assert.Contains("snackbar \"Invalid installation name\"", p.Screen);
            Rename("Orto Blu");   // the old IP has no gateway: located by UDP, as OpenIOTCheck does
            Assert.Contains("message \"Configuration done\"", p.WaitFor("dialog \"Rename installation\""));
            Assert.Contains("\"plantName\":\"Orto Blu\"", gw.State());
            // The record is rewritten with the IP the UDP search found and mustSendToCloud false,
            // in this element order.
            Assert.Matches(@"<IpAddress>127.0.0.1</IpAddress>\s*<HasRouter>true</HasRouter>\s*<mustSendToCloud>false</mustSendToCloud>\s*<NomeImpianto>Orto Blu<", p.IotBook);
            p.Do("dialog positive"); p.Do("back");
            Open(p, "B Villa");
            Rename("Villa Nuova");
            p.WaitFor("message \"Configuration done\"");
            Assert.Contains("\"Nome\":\"Villa Nuova\"", cloud.State());
            // Leaving and re-entering the tab reloads the list, so both new names show.
            p.Do("dialog positive"); p.Do("back"); p.Do("tab navigation_wifi");
            var list = p.Do("tab navigation_logout");
            Assert.Contains("nameText TextView \"Villa Nuova\"", list);
            Assert.Contains("nameText TextView \"Orto Blu - ROUTER\"", list);
            // Posting the account again with no installations empties its list, so the next cloud
            // rename ends in Configuration failed.
            cloud.Post("/account", "{\"email\":\"anna@example.org\",\"password\":\"secret\"}");   // the plant left the account
            Open(p, "Villa Nuova");
            Rename("Villa Vecchia");
            Assert.Contains("message \"Configuration failed\"", p.WaitFor("dialog \"Error\""));
        }
        using (var p = Start(Data(Rec(Mac, "127.0.0.1", true, "A Casa", true)), null, "--mobile-data"))
        {
            Open(p, "A Casa");
            Assert.Contains("snackbar \"Wi-Fi is not connected\"", p.Do("tap button_friendlyname"));
        }
    }

    /// <summary>
    /// A PIN that differs in its last character is refused. The right one stores the encoded SSID,
    /// password and mesh id, removes the owner button and enables the wizard, whose confirm then
    /// carries those values.
    /// </summary>
    [Fact]
    public void BecomeOwner_RightPinStoresMeshAndEnablesWizard_WrongPinRefused()
    {
        using var gw = Gateway();
        using var p = Start(Data(Rec(Mac, "127.0.0.1", false, "A Casa")));
        Open(p, "A Casa");
        void Pin(string pin) { p.Do("tap button_proprietario"); p.Do("type - " + pin); p.Do("dialog positive"); }
        Pin("a1c3e6");
        Assert.Contains("message \"The new owner does not exist\"", p.WaitFor("dialog \"Installations\""));
        p.Do("dialog positive");
        Pin("a1c3e5");   // parts 0, 2 and 4 of the mesh id
        var s = p.WaitFor("message \"The owner has been changed\"");
        Assert.DoesNotContain("button_proprietario", s);
        Assert.Contains("btnWizard Button \"Configure devices\"\n", s);
        Assert.Matches($@"<Ssid>{Phone.Enc("MeshNet")}</Ssid>\s*<Pwd>{Phone.Enc("meshpw123")}</Pwd>\s*<MeshID>{Mesh}</MeshID>", p.IotBook);
        p.Do("dialog positive");
        // The wizard gets the stored record: its confirm carries the mesh id and SSID just stored.
        p.Do("tap btnWizard"); p.Do("tap btnVerifyAP");
        p.WaitFor("txtStatus1 TextView \"Access point found\"");
        p.Do("tap btnWIFINext"); p.WaitFor("btnListConfirm"); p.Do("tap btnListConfirm"); p.Do("tap btnPiuDispositivi2");
        // Polls gateway state for up to 15 s until a CONFIRM logs args "1", empty, SSID, password,
        // then mesh id.
        p.WaitFor(_ => gw.State().Contains($"\"cmd\":\"CONFIRM\",\"args\":[\"1\",\"\",\"MeshNet\",\"meshpw123\",\"{Mesh}\""), 15000, "the confirm");
    }

    /// <summary>
    /// For a plant without a router, the dialog lists SSID, MeshID, MAC, IP and the PIN, built from
    /// mesh parts 0, 2 and 4. For a router plant it is an IP editor prefilled with the stored IP;
    /// an out-of-range octet is refused.
    /// </summary>
    [Fact]
    public void NetworkInfo_ShownForAccessPoint_RouterPlantChangesStoredIp()
    {
        // Two records share Mac2, so the IP change can be counted on both.
        using var p = Start(Data(Rec(Mac, "127.0.0.1", false, "A Casa", true), Rec(Mac2, "127.0.0.7", true, "B Orto", true), Rec(Mac2, "127.0.0.8", true, "B Orto")));
        Open(p, "A Casa");
        Assert.Contains($"message \"SSID: MeshNet\\nMeshID: {Mesh}\\nMACAddress: {Mac}\\nIPAddress: 127.0.0.1\\nPIN: a1c3e5\\n", p.Do("tap button_nomeimpianto"));
        p.Do("dialog positive"); p.Do("back");
        Open(p, "B Orto");
        Assert.Contains("EditText \"127.0.0.7\"", p.Do("tap button_nomeimpianto"));
        p.Do("type - 300.1.2.3");
        Assert.Contains("snackbar \"Invalid IP address\"", p.Do("dialog positive"));
        p.Do("tap button_nomeimpianto"); p.Do("type - 127.0.0.9");
        Assert.Contains("Set the IP address to 127.0.0.9?", p.Do("dialog positive"));
        Assert.Contains("The IP address is now 127.0.0.9", p.Do("dialog positive"));
        Assert.Equal(2, Regex.Matches(p.IotBook, "<IpAddress>127.0.0.9</IpAddress>").Count);   // every record of that MAC
    }

    /// <summary>
    /// Registering creates a cloud installation and shows its code. A gateway not joined to a
    /// router cannot be identified; a router gateway stores host, code and password.
    /// </summary>
    [Fact]
    public void CloudCode_CreatedAndPushedToGateway_EchoMismatchIsAnError()
    {
        using var cloud = new Cloud(Account(""));
        using var p = Start(Data(Rec(Mac, "127.0.0.1", true, "A Casa", true)), cloud);
        Open(p, "A Casa");
        p.Do("tap btnCreateCodeyDomains");
        p.Do("type nuovoimpianto_password_nome_textview Orto");
        p.Do("type nuovoimpianto_password_password_textview plant123");
        p.Do("type nuovoimpianto_password_confirm_password_textview plant123");
        p.Do("tap nuovoimpianto_password_confirm_button");
        // The dump escapes newlines as a literal backslash-n, so the regex matches that pair
        // before the digits.
        var code = Regex.Match(p.WaitFor("conferma_configura_impianto_iot_button"), "Installation code\\\\n(\\d+)").Groups[1].Value;
        Assert.Contains($"\"Impianto\":\"{code}\",\"Nome\":\"Orto\"", cloud.State());
        using (Gateway())   // not joined to a router: it keeps no cloud parameters
        {
            p.Do("tap conferma_configura_impianto_iot_button");
            Assert.Contains("could not be identified", p.WaitFor("dialog \"Error\""));
            p.Do("dialog positive");
        }
        // The block around the first gateway has ended, so only this one answers.
        using var gw = Gateway("router");
        p.Do("tap conferma_configura_impianto_iot_button");
        Assert.Contains("conferma_createplant_button Button", p.WaitFor("has been created."));
        Assert.Contains($"\"host\":\"cloud.plant.example\",\"plantCode\":\"{code}\",\"password\":\"plant123\"", gw.State());
    }
}
