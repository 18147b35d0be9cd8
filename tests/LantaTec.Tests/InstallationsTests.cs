/*
 * Tests the Installations tab: how the cloud list, the local address book and the IoT book merge,
 * along with favourites, deletion, tapping IoT plants, IoT backup upload and the new-installation
 * form. Helpers write each phone's data folder directly (a stored login, an address book and an
 * IoT book) and build the cloud's account JSON, so every test starts from known files. Names pulls
 * row names from a screen dump in order. Results are checked against the cloud's /state and the
 * files the phone writes back.
 */
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace LantaTec.Tests;

// Issues 5 and 6: the Installations tab (cloud list + address book + IoT book) and adding an installation.
public class InstallationsTests
{
    /// <summary>
    /// The MAC addresses of two IoT plants, looked up later in the IoT book and in the favourite
    /// preference.
    /// </summary>
    const string Email = "anna@example.org", Garden = "0A:0B:0C:0D:0E:01", Shed = "0A:0B:0C:0D:0E:02";
    /// <summary>
    /// A cloud installation whose MAC and code match the address book entry in the first test.
    /// </summary>
    const string Villa = """{"Impianto":"11111111","Nome":"Villa","MAC":"00:11:22:33:44:55","Tipo":"0"}""";

    /// <summary>
    /// One account holding the given comma-separated installation objects; an empty string gives an
    /// empty list. The $$ raw string keeps single braces as literal JSON.
    /// </summary>
    static Cloud CloudWith(string installations = "") =>
        new($$"""{"accounts":[{"email":"{{Email}}","password":"secret","installations":[{{installations}}]}]}""");

    // The IoT book as the app keeps it: Ssid and Pwd shifted +1 and base64'd.
    static string Iot(string name, string mac, bool router, bool send = false) =>
        $"<deviceInfoIOT><Ssid>{Phone.Enc(name + "Net")}</Ssid><Pwd>{Phone.Enc("pw" + name)}</Pwd><MeshID>M-{name}</MeshID><RNMac>{mac}</RNMac><IpAddress>127.0.0.1</IpAddress>" +
        $"<HasRouter>{(router ? "true" : "false")}</HasRouter><mustSendToCloud>{(send ? "true" : "false")}</mustSendToCloud><NomeImpianto>{name}</NomeImpianto></deviceInfoIOT>";

    /// <summary>
    /// The login and address book are written only when asked for, so a null addressBook means no
    /// addressbook.xml at all. The IoT book is always written, even when empty.
    /// </summary>
    static string Data(bool login, string addressBook, params string[] iot)
    {
        var d = Phone.NewData();
        if (login) Phone.StoreLogin(d, Email, "secret");
        if (addressBook != null) File.WriteAllText(Path.Combine(d, "addressbook.xml"), $"<ArrayOfDeviceInfo>{addressBook}</ArrayOfDeviceInfo>");
        File.WriteAllText(Path.Combine(d, "iotbook.xml"), $"<ArrayOfDeviceInfoIOT>{string.Concat(iot)}</ArrayOfDeviceInfoIOT>");
        return d;
    }

    /// <summary>
    /// Returns the quoted text of each nameText row in screen order; a name containing a quote
    /// would be cut short.
    /// </summary>
    static string[] Names(string screen) => Regex.Matches(screen, "nameText TextView \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void List_MergesCloudAddressBookAndIotBook_InvitationsAndRefresh()
    {
        // Besides Villa, the cloud holds two invited rows, UserStatus 0 and 9; neither appears by
        // name in the expected list.
        using var cloud = CloudWith(Villa + """,{"Impianto":"2","Nome":"Invited","MAC":"AA:01","Tipo":"1","Role":"2","UserStatus":"0"},""" +
            """{"Impianto":"3","Nome":"Refused","MAC":"AA:02","Tipo":"1","Role":"2","UserStatus":"9"}""");
        // The address book entry shares Villa's MAC and code but carries an older name; the list
        // shows Villa only once, under the cloud's name.
        var data = Data(true, "<deviceInfo><MACAddress>00:11:22:33:44:55</MACAddress><friendlyDesc>Old name</friendlyDesc><Impianto>11111111</Impianto></deviceInfo>",
            Iot("Shed", Shed, true), Iot("Garden", Garden, false));
        using var phone = new Phone(data, cloud);
        var s = phone.WaitFor("nameText TextView \"Villa\"");
        // IoT rows get a suffix from HasRouter: false gives " - ACCESS POINT" and true gives " -
        // ROUTER".
        Assert.Equal(new[] { "Garden - ACCESS POINT", "Shed - ROUTER", "Villa" }, Names(s));
        Assert.Contains("impianto ImageView image=impianto_tipo_0_light", s);
        Assert.Contains("imgStatoImpianto ImageView bg=#AA32A862", s);   // green: a complete local plant
        Assert.Contains("cloud ImageView image=cloud\n", s);
        Assert.Contains("invitationsPanel TextView \"You have pending invitations\"", s);
        Assert.Contains("browser: https://api.vendor.example/sinottico2.0/UI/listImpianti.php", phone.Do("tap invitationsPanel"));
        // Adds an installation through the cloud's control port; it appears only after
        // pull-to-refresh, which shows that the list reloads.
        cloud.Post("/installation?email=" + Email, """{"Nome":"Lake house","MAC":"11:22:33:44:55:66","Tipo":"1"}""");
        phone.Do("pull refresher");
        Assert.Contains("Lake house", Names(phone.WaitFor("\"Lake house\"")));
    }

    [Fact]
    public void List_EmptyAccountShowsItsText_OfflineShowsTheCodesMessage()
    {
        using var cloud = CloudWith();
        using (var phone = new Phone(Data(true, null), cloud))
            phone.WaitFor("emptyElement TextView \"No installations yet\"");
        // With wifi off, not even the IoT book entry is listed.
        using (var phone = new Phone(Data(true, null, Iot("Garden", Garden, false)), cloud, "--wifi-off"))
            Assert.Empty(Names(phone.WaitFor("snackbar \"Remote connection failed\"")));
    }

    [Fact]
    public void LoggedOut_ListsOnlyIotBook_AndOnlyIotTypeCanBeAdded()
    {
        using var cloud = CloudWith(Villa);
        // Logged out, the address book entry is not listed; only the IoT book entry is.
        using var phone = new Phone(Data(false, "<deviceInfo><MACAddress>00:11:22:33:44:55</MACAddress><friendlyDesc>Villa</friendlyDesc><password>pw1234</password><Impianto>11111111</Impianto></deviceInfo>",
            Iot("Garden", Garden, false)), cloud);
        phone.WaitFor("activity TabbedActivity");
        phone.Do("tab navigation_logout");
        Assert.Equal(new[] { "Garden - ACCESS POINT" }, Names(phone.WaitFor("Garden")));
        // When logged out, the type list starts with the routers module. Rows 0 and 1 lead to
        // neither the security type nor the password form, and row 2 opens the IoT wizard.
        Assert.Contains("nomeimpianto TextView \"Routers module\"", phone.Do("tap btnNuovoImpianto"));
        Assert.DoesNotContain("Security system", phone.Do("row nuovoimpianto_tipologie_list 0"));
        Assert.DoesNotContain("nuovoimpianto_password_nome_textview", phone.Do("row nuovoimpianto_tipologie_list 1"));
        Assert.Contains("btnVerifyAP", phone.Do("row nuovoimpianto_tipologie_list 2"));   // WizardIOT
    }

    [Fact]
    public void Favourite_SetShownAfterRestart_Cleared()
    {
        using var cloud = CloudWith();
        var data = Data(true, null, Iot("Garden", Garden, false));
        using (var phone = new Phone(data, cloud))
        {
            phone.WaitFor("Garden");
            // Taps the favourite icon inside row 0, not the row itself.
            var s = phone.Do("row recyclerView 0 imgFavoritePreferiti");
            Assert.Contains("snackbar \"Added to favourites\"", s);
            Assert.Contains("image=favourite_on", s);
        }
        // After the first phone quits, the default preferences hold the plant's MAC as
        // FavouriteToken.
        Assert.Contains($"<string name=\"FavouriteToken\">{Garden}</string>", Phone.DefaultPrefs(data));
        // A restart on the same data shows the favourite still set; a second tap clears it.
        using (var phone = new Phone(data, cloud))
        {
            phone.WaitFor("image=favourite_on");
            var s = phone.Do("row recyclerView 0 imgFavoritePreferiti");
            Assert.Contains("snackbar \"Removed from favourites\"", s);
            Assert.Contains("image=favourite_off", s);
        }
    }

    // The installations tab once it lists the given text.
    static Phone OnList(string data, string listed, params string[] opts)
    {
        // Without a cloud the phone stays logged out, so only IoT book entries can be listed.
        var phone = new Phone(data, null, opts);
        phone.WaitFor("activity TabbedActivity");
        phone.Do("tab navigation_logout");
        phone.WaitFor(listed);
        return phone;
    }

    [Fact]
    public void DeleteLocalIotPlant_KeepLeavesIt_DeleteRemovesIt()
    {
        var data = Data(false, null, Iot("Garden", Garden, false), Iot("Shed", Shed, true));
        using var phone = OnList(data, "Garden");
        // The trash icon asks first; the negative button leaves the list unchanged.
        var s = phone.Do("row recyclerView 0 imgTrash");
        Assert.Contains("dialog \"Delete installation\"", s);
        Assert.Contains("button positive \"Delete\"", s);
        Assert.Contains("Garden - ACCESS POINT", phone.Do("dialog negative"));
        phone.Do("row recyclerView 0 imgTrash");
        phone.Do("dialog positive");
        // Waits until the row is gone, then checks that only that plant left the IoT book file.
        Assert.Equal(new[] { "Shed - ROUTER" }, Names(phone.WaitFor(x => !x.Contains("Garden"), what: "Garden gone")));
        Assert.DoesNotContain(Garden, phone.IotBook);
        Assert.Contains(Shed, phone.IotBook);
    }

    [Fact]
    public void IotPlantTap_MediaPermissionDenied_ShowsErrorAndDoesNotConnect()
    {
        // With the media permission denied, the tap stays on the tabbed activity and nothing
        // connects.
        using var phone = OnList(Data(false, null, Iot("Garden", Garden, false)), "Garden", "--deny", "READ_MEDIA_IMAGES");
        var s = phone.Do("row recyclerView 0");
        Assert.Contains("snackbar \"Permission denied\"", s);
        Assert.StartsWith("activity TabbedActivity", s);
    }

    [Fact]
    public void IotPlantTap_WithoutAddress_ShowsErrorAndHidesTheWait()
    {
        using var phone = OnList(Data(false, null, Iot("Garden", Garden, false).Replace("127.0.0.1", "")), "noaddressip");
        var s = phone.Do("row recyclerView 0");
        Assert.Contains("snackbar \"The address is empty\"", s);
        Assert.DoesNotContain("loadingOverlay", s);
    }

    [Fact]
    public void IotBackup_UploadedWhenListLoadsLoggedIn_FlagCleared()
    {
        using var cloud = CloudWith();
        // Only Garden is flagged for upload, so exactly one mesh entry is expected.
        var data = Data(true, null, Iot("Garden", Garden, false, send: true), Iot("Shed", Shed, true));
        using var phone = new Phone(data, cloud);
        phone.WaitFor("Shed - ROUTER");
        // Polls the IoT book file until the upload flag is cleared.
        phone.WaitFor(_ => !phone.IotBook.Contains("<mustSendToCloud>true"), what: "the flag cleared");
        var mesh = System.Text.Json.JsonDocument.Parse(cloud.State()).RootElement.GetProperty("mesh");
        Assert.Equal(1, mesh.GetArrayLength());
        // The cloud receives Ssid and Pwd decoded back to plain text and the MAC with its colons
        // removed.
        Assert.Equal("""{"meshid":"M-Garden","ssid":"GardenNet","password":"pwGarden","macaddress":"0A0B0C0D0E01"}""", mesh[0].GetRawText());
    }

    // The new-installation form's name, password and confirmation.
    static void Fill(Phone phone, string name, string pw, string confirm)
    {
        phone.Do("type nuovoimpianto_password_nome_textview " + name);
        phone.Do("type nuovoimpianto_password_password_textview " + pw);
        phone.Do("type nuovoimpianto_password_confirm_password_textview " + confirm);
    }

    [Fact]
    public void NewInstallation_TypeNamePassword_CloudCode_SavedAndListed()
    {
        using var cloud = CloudWith();
        using var phone = new Phone(Data(true, null), cloud);
        phone.WaitFor("No installations yet");
        phone.Do("tap btnNuovoImpianto");
        Assert.Contains("nomeimpianto TextView \"Security system\"", phone.Do("row nuovoimpianto_tipologie_list 0"));
        // Row 1 is the security system type, which opens the name and password form.
        phone.Do("row nuovoimpianto_tipologie_list 1");
        Fill(phone, "Lake", "pass77", "pass77");
        phone.Do("tap nuovoimpianto_password_confirm_button");
        var s = phone.WaitFor("nuovoaccount_conferma_codice_textview");
        // The screen shows the label and the number separated by an escaped newline; the captured
        // digits are the code the cloud assigned.
        var code = Regex.Match(s, @"Installation code\\n(\d+)").Groups[1].Value;
        // A form-created installation has an empty MAC and IP, and type 1 from the row chosen.
        Assert.Contains($"\"Impianto\":\"{code}\",\"Nome\":\"Lake\",\"MAC\":\"\",\"IP\":\"\",\"Tipo\":\"1\"", cloud.State());
        Assert.Contains("\"Password\":\"pass77\"", cloud.State());
        Assert.Contains($"nuovoaccount_conferma_accoun_textview TextView \"Account\\n{Email}\"", s);
        Assert.Contains("nuovoaccount_conferma_tipoimpianto_textview TextView \"Security system\"", s);
        // Confirming closes the form.
        Assert.DoesNotContain("nomeimpianto", phone.Do("tap conferma_createplant_button"));
        phone.Do("pull refresher");
        Assert.Equal(new[] { "Lake" }, Names(phone.WaitFor("\"Lake\"")));
    }

    [Fact]
    public void NewInstallation_CloudNotAnswering_WaitShownThenError()
    {
        using var cloud = CloudWith();
        using var phone = new Phone(Data(true, null), cloud);
        phone.WaitFor("No installations yet");
        phone.Do("tap btnNuovoImpianto");
        phone.Do("row nuovoimpianto_tipologie_list 1");
        Fill(phone, "Lake", "pass77", "pass77");
        // Stops the cloud process but keeps its ports open, so the create request hangs instead of
        // failing at once.
        cloud.Pause();
        phone.Do("tap nuovoimpianto_password_confirm_button");
        // Waiting 1500 ms still returns a screen, which shows the wait overlay while the request
        // is pending.
        Assert.Contains("loadingMessage TextView \"Please wait...\"", phone.Do("wait 1500"));   // the screen answers meanwhile
        phone.WaitFor("snackbar \"The installation could not be created\"", 15000);
    }

    [Fact]
    public void NewInstallation_FormChecksAndCloudRefusal()
    {
        using var cloud = CloudWith();
        using var phone = new Phone(Data(true, null), cloud);
        phone.WaitFor("No installations yet");
        phone.Do("tap btnNuovoImpianto");
        phone.Do("row nuovoimpianto_tipologie_list 1");
        string Try(string name, string pw, string confirm)
        {
            Fill(phone, name, pw, confirm);
            phone.Do("tap nuovoimpianto_password_confirm_button");
            // Waits until any snackbar is on screen and returns its text.
            return Regex.Match(phone.WaitFor("snackbar"), "snackbar \"(.*)\"").Groups[1].Value;
        }
        const string Rule = "The password needs 6 characters or more, without & or |";
        Assert.Equal(Rule, Try("Lake", "abcde", "abcde"));
        Assert.Equal(Rule, Try("Lake", "abc&def", "abc&def"));
        Assert.Equal(Rule, Try("Lake", "abc|def", "abc|def"));
        Assert.Equal("The passwords do not match", Try("Lake", "abcdef", "abcdeg"));
        // An empty name fails the required-fields check.
        Assert.Equal("Fill in every field", Try("", "abcdef", "abcdef"));
        // Changing the cloud password makes the stored hash of the old password stale, so the
        // cloud refuses the create and stores nothing.
        cloud.Post("/account", $$"""{"email":"{{Email}}","password":"changed"}""");
        Assert.Equal("Request not authorised", Try("Lake", "abcdef", "abcdef"));
        Assert.DoesNotContain("\"Nome\":\"Lake\"", cloud.State());
    }
}
