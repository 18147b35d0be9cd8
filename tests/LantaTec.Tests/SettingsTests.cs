using System.Text.Json.Nodes;
using Xunit;

namespace LantaTec.Tests;

// Issue 9: the Settings tab, its value pickers, the domotics and IoT option pages, help pages and the log viewer.
public class SettingsTests
{
    static Phone OnSettings(string data = null, Cloud cloud = null, params string[] options)
    {
        var phone = new Phone(data, cloud, options);
        phone.WaitFor("activity TabbedActivity");
        phone.Do("tab navigation_settings");
        return phone;
    }

    static string[] Options(Phone phone) => File.ReadAllLines(Path.Combine(phone.Data, "settings"));

    static void Until(Func<bool> ok, string what)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !ok(); Thread.Sleep(100))
            if (sw.ElapsedMilliseconds > 15000) throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
    }

    [Fact]
    public void SettingsPage_ShowsState_SwitchesSaveAndLast_NotificationsSwitchMovesPushToken()
    {
        var data = Phone.NewData();
        Phone.StoreLogin(data, "anna@example.org", "secret");
        using var cloud = new Cloud("{\"accounts\":[{\"email\":\"anna@example.org\",\"password\":\"secret\"}]}");
        int Tokens() => JsonNode.Parse(cloud.State())["accounts"][0]["tokens"].AsArray().Count;
        using (var phone = OnSettings(data, cloud, "--deny", "ACCESS_FINE_LOCATION"))
        {
            var s = phone.Screen;
            foreach (var t in new[] { "appVersion TextView \"1.0 - 234\"", "languageSelect TextView \"English\"", "curTheme TextView \"Light\"",
                "curThemeAmbient TextView \"Images\"", "curThemePortrait TextView \"None\"", "permisison TextView \"KO\"" })
                Assert.Contains(t, s);
            Until(() => Tokens() == 1, "the token sent at start");
            phone.Do("check switchComp_notif");
            Until(() => Tokens() == 0, "the token removed");
            Assert.Equal("False", Options(phone)[2]);
            phone.Do("check switchComp_notif");
            Until(() => Tokens() == 1, "the token sent again");
            foreach (var id in new[] { "switchComp_rotation", "switchComp_antifurto", "switchComp_domotica", "switchComp_iot", "switchComp_newConnection" })
                phone.Do("check " + id);
            var o = Options(phone);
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
        Assert.EndsWith("list1 ListView\n    - RelativeLayout\n      checktext TextView \"English\"\n      imageCheck ImageView\n    - RelativeLayout\n      checktext TextView \"Italiano\"\n==\n", s);
        s = phone.Do("row list1 1");
        // The restarted tabbed screen opens on its first tab.
        Assert.Contains("navigation_account BottomNavigationItemView \"Account\" [checked]", s);
        Assert.Contains("languageSelect TextView \"Italiano\"", phone.Do("tab navigation_settings"));
        Assert.Equal("it", Options(phone)[4]);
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
        var prefs = File.ReadAllText(Directory.GetFiles(Path.Combine(phone.Data, "shared_prefs"), "*_preferences.xml")[0]);
        Assert.Contains("<string name=\"ThemeAmbient\">minimal</string>", prefs);
        Assert.Contains("<string name=\"ThemePortrait\">double</string>", prefs);
        phone.Do("tap themeSelect");
        phone.Do("row list1 3");
        s = phone.Do("tab navigation_settings");
        Assert.Contains("curThemeAmbient TextView \"-\"", s);
        Assert.Contains("curThemePortrait TextView \"-\"", s);
        Assert.StartsWith("activity TabbedActivity", phone.Do("tap rl_selectThemePortrait"));
        Assert.StartsWith("activity TabbedActivity", phone.Do("tap rl_selectPortraitStyle"));
    }
}
