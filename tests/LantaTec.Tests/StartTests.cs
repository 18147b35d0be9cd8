/*
 * Starts the app twice and checks where the tabbed screen lands: with empty data it selects the
 * Account tab with the login panel and a red status image, and with a stored login that the cloud
 * accepts it selects Installations with a green image. The second test writes the granted
 * permissions and an SSID before the first launch, then checks the Wi-Fi scan log and the stored
 * first-time flag.
 */
using Xunit;

namespace LantaTec.Tests;

// Issue 3: the app starts from its launcher to the tabbed screen.
public class StartTests
{
    [Fact]
    public void FreshStartLandsOnAccount_StoredLoginLandsOnInstallations()
    {
        using (var phone = new Phone())
        {
            Assert.StartsWith("activity SplashActivity", phone.Screen);
            var s = phone.WaitFor("activity TabbedActivity");
            Assert.Contains("navigation_account BottomNavigationItemView \"Account\" [checked]", s);
            Assert.Contains("pnlLogin LinearLayout", s);
            Assert.Contains("image=halfdot_red_nero", s);
        }
        // A new data directory keeps the first run's files out of this run; the stored email and
        // password match the cloud account, which is marked active.
        var data = Phone.NewData();
        Phone.StoreLogin(data, "anna@example.org", "secret");
        using var cloud = new Cloud("{\"accounts\":[{\"email\":\"anna@example.org\",\"password\":\"secret\",\"active\":true}]}");
        using (var phone = new Phone(data, cloud))
        {
            var s = phone.WaitFor("activity TabbedActivity");
            Assert.Contains("navigation_logout BottomNavigationItemView \"Installations\" [checked]", s);
            Assert.Contains("image=halfdot_green_nero", s);
        }
    }

    [Fact]
    public void FirstLaunch_PermissionsAlreadyGranted_ScansWifiAndStoresTheFlag()
    {
        var data = Phone.NewData();
        // Each name gets the android.permission. prefix, so the file holds five full permission
        // names, one per line.
        File.WriteAllLines(Path.Combine(data, ".granted"), new[] { "ACCESS_COARSE_LOCATION", "ACCESS_FINE_LOCATION", "POST_NOTIFICATIONS", "READ_MEDIA_IMAGES", "READ_MEDIA_VIDEO" }.Select(p => "android.permission." + p));
        using var phone = new Phone(data, null, "--ssid", "CasaNet");
        phone.WaitFor("activity TabbedActivity");
        Assert.Contains("scan: CasaNet", phone.Log.ToString());
        Assert.Contains("\"IsRequestPermissionFirstTime\" value=\"true\"", File.ReadAllText(Path.Combine(data, "shared_prefs", "MyAppPermission.xml")));
    }
}
