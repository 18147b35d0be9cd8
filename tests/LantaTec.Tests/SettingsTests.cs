/*
 * Checks the Settings tab: what it shows, how switches and pickers persist, and which host help
 * links and the push token go to. OnSettings starts a phone and opens the tab. Options reads the
 * plain settings file line by line, so tests assert switch states by line index. A second phone on
 * the same data folder shows what survives a restart. Theme choices are read from the default
 * preferences XML instead.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace LantaTec.Tests;

// Issue 9: the Settings tab, its value pickers, the domotics and IoT option pages, help pages and the log viewer.
public class SettingsTests
{
    static Phone OnSettings(string data = null, Cloud cloud = null, params string[] options)
    {
        var phone = new Phone(data, cloud, options);
        // The tab switch waits for the tabbed screen, or it would find no navigation bar.
        phone.WaitFor("activity TabbedActivity");
        phone.Do("tab navigation_settings");
        return phone;
    }

    /// <summary>
    /// Reads the file from disk on each call, so it shows only what the app has written by then.
    /// </summary>
    static string[] Options(Phone phone) => File.ReadAllLines(Path.Combine(phone.Data, "settings"));


    /// <summary>
    /// Denying fine location shows permission KO. The notifications switch removes the token at the
    /// cloud and sends it again. Five switches are saved, and after a restart the token goes to the
    /// host the new-server switch picked.
    /// </summary>
    [Fact]
    public void SettingsPage_ShowsState_SwitchesSaveAndLast_NotificationsSwitchMovesPushToken()
    {
        var data = Phone.NewData();
        Phone.StoreLogin(data, "anna@example.org", "secret");
        using var cloud = new Cloud("{\"accounts\":[{\"email\":\"anna@example.org\",\"password\":\"secret\"}]}");
        // The token count is the length of the first account's tokens array in the cloud state.
        int Tokens() => JsonNode.Parse(cloud.State())["accounts"][0]["tokens"].AsArray().Count;
        using (var phone = OnSettings(data, cloud, "--deny", "ACCESS_FINE_LOCATION"))
        {
            var s = phone.Screen;
            foreach (var t in new[] { "appVersion TextView \"1.0 - 234\"", "languageSelect TextView \"English\"", "curTheme TextView \"Light\"",
                "curThemeAmbient TextView \"Images\"", "curThemePortrait TextView \"None\"", "permisison TextView \"KO\"" })
                Assert.Contains(t, s);
            Child.Until(() => Tokens() == 1, "the token sent at start");
            phone.Do("check switchComp_notif");
            Child.Until(() => Tokens() == 0, "the token removed");
            Assert.Equal("False", Options(phone)[2]);
            phone.Do("check switchComp_notif");
            Child.Until(() => Tokens() == 1, "the token sent again");
            foreach (var id in new[] { "switchComp_rotation", "switchComp_antifurto", "switchComp_domotica", "switchComp_iot", "switchComp_newConnection" })
                phone.Do("check " + id);
            var o = Options(phone);
            // Each check toggles once. newConnection defaults to on (see the last test), so its
            // line, o[14], now reads False.
            Assert.Equal(new[] { "False", "True", "False", "False", "False" }, new[] { o[6], o[11], o[12], o[13], o[14] });
        }
        using (var phone = OnSettings(data, cloud))
        {
            var s = phone.Screen;
            Assert.Contains("switchComp_rotation SwitchCompat \"Rotate screen\" [checked]", s);
            Assert.Contains("switchComp_notif SwitchCompat \"Notifications\" [checked]", s);
            foreach (var id in new[] { "switchComp_antifurto", "switchComp_domotica", "switchComp_iot", "switchComp_newConnection" })
                Assert.Matches(id + " SwitchCompat \"[^\"]*\"\n", s);
        }
        // The token sent at the second start went to the legacy host the new-server switch picked.
        Assert.Contains("GET legacy.vendor.example/sinottico2.0/API/getinfo.php -> 200 setToken", Child.Tail(cloud.Log));
    }

    [Fact]
    public void Pickers_LanguageAndThemeRestartTheTabs_AmbientAndPortraitSaved_Theme3IgnoresThem()
    {
        using var phone = OnSettings();
        Assert.Contains("permisison TextView \"OK\"", phone.Screen);
        var s = phone.Do("tap languageSelect");
        // The list ends the dump; imageCheck only under English marks the current language.
        Assert.EndsWith("list1 ListView\n    - RelativeLayout\n      checktext TextView \"English\"\n      imageCheck ImageView\n    - RelativeLayout\n      checktext TextView \"Italiano\"\n==\n", s);
        s = phone.Do("row list1 1");
        // The restarted tabbed screen opens on its first tab.
        Assert.Contains("navigation_account BottomNavigationItemView \"Account\" [checked]", s);
        Assert.Contains("languageSelect TextView \"Italiano\"", phone.Do("tab navigation_settings"));
        Assert.Equal("it", Options(phone)[4]);
        // Light bar colour, checked before the theme changes it.
        Assert.Contains("nav_view BottomNavigationView bg=#FFF5F5F5", phone.Screen);
        phone.Do("tap themeSelect");
        s = phone.Do("row list1 2");
        Assert.Contains("navigation_account BottomNavigationItemView \"Account\" [checked]", s);
        Assert.Contains("nav_view BottomNavigationView bg=#FF212121", s);
        phone.Do("tab navigation_settings");
        Assert.Contains("checktext TextView \"Minimal\"", phone.Do("tap rl_selectThemePortrait"));
        phone.Do("row list1 1");
        phone.Do("tap rl_selectPortraitStyle");
        s = phone.Do("row list1 2");
        foreach (var t in new[] { "curTheme TextView \"Dark\"", "curThemeAmbient TextView \"Minimal\"", "curThemePortrait TextView \"Double\"" })
            Assert.Contains(t, s);
        var prefs = Phone.DefaultPrefs(phone.Data);
        Assert.Contains("<string name=\"ThemeAmbient\">minimal</string>", prefs);
        Assert.Contains("<string name=\"ThemePortrait\">double</string>", prefs);
        phone.Do("tap themeSelect");
        phone.Do("row list1 3");
        s = phone.Do("tab navigation_settings");
        Assert.Contains("curThemeAmbient TextView \"-\"", s);
        Assert.Contains("curThemePortrait TextView \"-\"", s);
        // The screen still starts with TabbedActivity, so no picker opened.
        Assert.StartsWith("activity TabbedActivity", phone.Do("tap rl_selectThemePortrait"));
        Assert.StartsWith("activity TabbedActivity", phone.Do("tap rl_selectPortraitStyle"));
    }

    [Fact]
    public void DomoticsOptions_SavedAndSentInTheControllersWebViewQuery_BackReturnsToSettings_BarSwitchHidesItsBar()
    {
        // One controller with admin/pw credentials; its listening port is read from
        // devices.Controllers[0].
        using var devices = new Devices("--control", "0", "--controller", "port=0,mac=00:11:22:33:44:55,type=WBS,fw=1,user=admin,password=pw");
        using var phone = OnSettings();
        phone.Do("check switchComp_domotica");
        var s = phone.Do("tap rl_DomoticaStyle");
        foreach (var t in new[] { "switchComp_shadows SwitchCompat \"Shadows\" [checked]", "textViewThermostat TextView \"Round\"", "textViewDeviceSize TextView \"Adaptive\"", "textViewClickType TextView \"Switch\"" })
            Assert.Contains(t, s);
        foreach (var id in new[] { "switchComp_deviceGroup", "switchComp_shadows", "switchComp_showiot", "switchComp_hotelmode" })
            phone.Do("check " + id);
        Assert.Contains("checktext TextView \"Square\"", phone.Do("tap rl_OptDomotica_Thermostat"));
        phone.Do("row list1 2");
        phone.Do("tap rl_OptDomotica_DeviceSize");
        phone.Do("row list1 0");
        phone.Do("tap rl_OptDomotica_ClickType");
        s = phone.Do("row list1 1");
        foreach (var t in new[] { "textViewThermostat TextView \"Adaptive\"", "textViewDeviceSize TextView \"Uniform\"", "textViewClickType TextView \"Button\"" })
            Assert.Contains(t, s);
        // Options[15..] holds seven values in query order: adaptive, True→DEVICEGROUP=1, uniform,
        // button, False→SHADOWS=0, True→SHOWIOT=1, True→HOTELMODE=1.
        Assert.Equal(new[] { "adaptive", "True", "uniform", "button", "False", "True", "True" }, Options(phone)[15..]);
        s = phone.Do("back");
        Assert.DoesNotContain("switchComp_shadows", s);
        Assert.Contains("rl_DomoticaStyle RelativeLayout", s);
        phone.Do("tab navigation_wifi");
        phone.Do("tap button_reset_webview");
        // The address typed into the dialog uses the controller's port, so the login screen
        // reaches it.
        phone.Do("type - 127.0.0.1:" + devices.Controllers[0]);
        phone.Do("dialog positive");
        phone.WaitFor("activity LoginActivity");
        phone.Do("type edUser admin");
        phone.Do("type edPassword pw");
        phone.Do("tap loginButton");
        s = phone.WaitFor("activity WebViewActivity");
        Assert.Contains("THERMOSTATSTYLE=adaptive&DEVICEGROUP=1&DEVICESIZE=uniform&CLICKTYPE=button&SHADOWS=0&SHOWIOT=1&HOTELMODE=1", s);
        Assert.DoesNotContain("bottom_bar", s);
    }

    /// <summary>
    /// Expert mode starts on, and the group picker shows only once group mode is on. A wrong debug
    /// password and Cancel both leave debug off. The changed values survive a restart.
    /// </summary>
    [Fact]
    public void IotOptions_SwitchesAndGroupModeSaved_DebugRefusesAWrongPassword()
    {
        var data = Phone.NewData();
        using (var phone = OnSettings(data))
        {
            var s = phone.Do("tap rl_IOTStyle");
            Assert.Contains("expert SwitchCompat \"Expert mode\" [checked]", s);
            Assert.DoesNotContain("GroupModeChoose", s);
            phone.Do("check expert");
            phone.Do("check discard_webview");
            s = phone.Do("check group_mode");
            Assert.Contains("txt_group_mode TextView \"Group by room\"", s);
            Assert.Contains("checktext TextView \"Group by type\"", phone.Do("tap GroupModeChoose"));
            s = phone.Do("row list1 1");
            Assert.Contains("txt_group_mode TextView \"Group by type\"", s);
            s = phone.Do("check debug");
            Assert.Contains("dialog \"Debug\"\n  message \"Enter the password to open the debug menu\"", s);
            phone.Do("type - not-the-password");
            s = phone.Do("dialog positive");
            Assert.Contains("snackbar \"Cannot open the debug menu\"", s);
            // The debug switch line has no [checked] and is followed by its label.
            Assert.Matches("debug SwitchCompat \"Debug\"\n *lbldebug TextView \"Debug\"\n", s);
            Assert.Equal(new[] { "False", "True", "0", "2" }, Options(phone)[7..11]);
            phone.Do("check debug");
            s = phone.Do("dialog negative");
            Assert.Matches("debug SwitchCompat \"Debug\"\n", s);
            phone.Do("check debug");
            phone.Do("type - DEBUG_PASSWORD_PLACEHOLDER");   // and no version
            Assert.Contains("snackbar \"Cannot open the debug menu\"", phone.Do("dialog positive"));
        }
        using (var phone = OnSettings(data))
        {
            var s = phone.Do("tap rl_IOTStyle");
            foreach (var t in new[] { "expert SwitchCompat \"Expert mode\"\n", "discard_webview SwitchCompat \"Discard web view on exit\" [checked]", "group_mode SwitchCompat \"Group mode\" [checked]", "txt_group_mode TextView \"Group by type\"" })
                Assert.Contains(t, s);
        }
    }

    [Fact]
    public void HelpPages_OpenInTheBrowser_OnTheHostTheNewServerSwitchPicks()
    {
        using var phone = OnSettings();
        // Each help link opens in the browser on the default host.
        Assert.Contains("browser: https://api.vendor.example/sinottico2.0/UI/faq.php\n", phone.Do("tap sendfeedback"));
        Assert.Contains("browser: https://api.vendor.example/sinottico2.0/UI/contacts.php\n", phone.Do("tap contactshelp"));
        Assert.Contains("browser: https://api.vendor.example/sinottico2.0/UI/privacy-policy.php\n", phone.Do("tap privacypolicy"));
        phone.Do("check switchComp_newConnection");
        // After the new-server switch is toggled, the same page opens on the other host.
        Assert.Contains("browser: https://legacy.vendor.example/sinottico2.0/UI/faq.php\n", phone.Do("tap sendfeedback"));
    }

    [Fact]
    public void LogViewer_StartedByIntent_ListsLogLinesNewestFirst()
    {
        var data = Phone.NewData();
        // One line in date time-text form, written before the app starts.
        File.WriteAllText(Path.Combine(data, "log.xml"), "01/02/2024 10:00:00-older entry\n");
        using var phone = new Phone(data);
        phone.WaitFor("activity TabbedActivity");
        var s = phone.Do("start LogViewerActivity");
        // The startup line logged by this run comes before the older entry, so the list is newest
        // first. Lazy (.*\n)*? keeps each match to the nearest row.
        Assert.Matches("activity LogViewerActivity\n(.*\n)*  log RecyclerView\n(.*\n)*? *txtbody TextView \"[0-9/]+ [0-9:]+-Google Play Services is available.\"\n(.*\n)*? *txtbody TextView \"01/02/2024 10:00:00-older entry\"\n==", s);
        Assert.StartsWith("activity TabbedActivity", phone.Do("back"));
    }

    [Fact]
    public void UnreadableOptionsFile_IsDropped_AndTheDefaultsShow()
    {
        var data = Phone.NewData();
        // Seven lines; the last holds "yes", while the others hold True, False or a language code.
        File.WriteAllLines(Path.Combine(data, "settings"), new[] { "True", "False", "False", "False", "it", "True", "yes" });
        using var phone = OnSettings(data);
        Assert.False(File.Exists(Path.Combine(data, "settings")));
        // The new-server switch shows checked, as the defaults give it.
        Assert.Contains("switchComp_newConnection SwitchCompat \"Use the new server\" [checked]", phone.Screen);
    }
}
