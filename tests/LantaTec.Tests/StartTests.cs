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
}
