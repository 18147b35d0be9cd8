/*
 * Checks the Notifications tab against a cloud account seeded with three notifications, two
 * unread. Each test logs the phone in with LoggedIn and waits for the badge to read 2 before
 * acting. Rows splits a screen dump into list rows, and Flags reads the Letto values back from the
 * cloud account, to compare screen and cloud.
 */
using Xunit;
using static LantaTec.Tests.AccountTests;

namespace LantaTec.Tests;

// Issue 8: the Notifications tab, its badge, and push messages, through the host and the cloud stand-in.
public class NotificationsTests
{
    /// <summary>
    /// Stored out of date order, so the list order proves sorting. Letto "1" is read and "0"
    /// unread, which gives a badge of 2.
    /// </summary>
    const string Data = "{\"accounts\":[{\"email\":\"anna@example.org\",\"password\":\"secret1\",\"notifications\":["
        + "{\"DataNotifica\":\"2026-01-05 08:00:00\",\"TestoNotifica\":\"Alarm armed\",\"Letto\":\"1\"},"
        + "{\"DataNotifica\":\"2026-03-01 09:30:00\",\"TestoNotifica\":\"Door open\",\"Letto\":\"0\"},"
        + "{\"DataNotifica\":\"2026-02-10 18:15:00\",\"TestoNotifica\":\"Power back\",\"Letto\":\"0\"}]}]}";
    const string Badge = "notificationsBadgeText TextView ";

    /// <summary>
    /// Skip(1) drops the part of the dump before the first row marker.
    /// </summary>
    static string[] Rows(string screen) => screen.Split("- LinearLayout").Skip(1).ToArray();
    /// <summary>
    /// Values come in cloud storage order, not screen order.
    /// </summary>
    static string[] Flags(Cloud c) => Account(c).GetProperty("notifications").EnumerateArray().Select(n => n.GetProperty("Letto").GetString()).ToArray();

    [Fact]
    public void List_NewestFirstWithUnreadMarks_BadgeCountsUnread()
    {
        using var cloud = new Cloud(Data);
        using var phone = LoggedIn(cloud);
        phone.WaitFor(Badge + "\"2\"");
        var rows = Rows(phone.Do("tab navigation_notifications"));
        Assert.Equal(3, rows.Length);
        Assert.Contains("txtBody TextView \"Door open\"", rows[0]);
        Assert.Contains("txtBody TextView \"Power back\"", rows[1]);
        Assert.Contains("txtBody TextView \"Alarm armed\"", rows[2]);
        Assert.Contains("2026 09:30:00", rows[0]);
        // imgRead appears only on the two unread rows, the first two after sorting.
        Assert.Equal(new[] { true, true, false }, rows.Select(r => r.Contains("imgRead")));
    }

    [Fact]
    public void LeavingTheTab_MarksReadHereAndAtTheCloud()
    {
        using var cloud = new Cloud(Data);
        using var phone = LoggedIn(cloud);
        phone.WaitFor(Badge + "\"2\"");
        phone.Do("tab navigation_notifications");
        phone.Do("tab navigation_wifi");
        // Only leaving the tab marks them read, so the test polls the cloud until every flag is
        // "1" before checking the badge.
        Child.Until(() => Flags(cloud).All(f => f == "1"), "the notifications to be read");
        phone.WaitFor(s => !s.Contains(Badge), what: "the badge to go");
        Assert.DoesNotContain("imgRead", phone.Do("tab navigation_notifications"));
    }

    [Fact]
    public void Reset_DeletesThemHereAndAtTheCloud()
    {
        using var cloud = new Cloud(Data);
        using var phone = LoggedIn(cloud);
        phone.WaitFor(Badge + "\"2\"");
        phone.Do("tab navigation_notifications");
        var s = phone.Do("tap btnReset");
        // Reset clears the rows, the badge and the cloud list in one tap.
        Assert.Empty(Rows(s));
        Assert.DoesNotContain(Badge, s);
        Assert.Empty(Flags(cloud));
    }

    [Fact]
    public void Push_WhileRunning_RefreshesBadgeAndOpenList()
    {
        using var cloud = new Cloud(Data);
        using var phone = LoggedIn(cloud);
        phone.WaitFor(Badge + "\"2\"");
        phone.Do("tab navigation_notifications");
        // A push needs a token at the cloud first; "pushed":1 says one token got it. The badge
        // goes to 3 and the new text tops the list.
        Child.Until(() => Tokens(cloud).Length > 0, "the token");
        Assert.Contains("\"pushed\":1", cloud.Post("/notify?email=anna%40example.org&text=Window%20left%20open"));
        var s = phone.WaitFor(Badge + "\"3\"");
        Assert.Contains("txtBody TextView \"Window left open\"", Rows(s)[0]);
        Assert.Contains("D/MyFirebaseMsgService: Notification Message Body: Window left open", Child.Tail(phone.Log));
    }

    [Fact]
    public void NewToken_ReachesTheCloudOnlyWithNotificationsOn()
    {
        // Counts setToken in the log tail: a split yields one more piece than occurrences.
        int Sent(Cloud c) => Child.Tail(c.Log).Split("setToken").Length - 1;
        using (var cloud = new Cloud(Data))
        using (LoggedIn(cloud))
        {
            var token = PhoneToken(cloud);
            Child.Until(() => Sent(cloud) == 2, "the start's and OnNewToken's setToken"); // a fresh install with a restored login
            Assert.Equal(new[] { token }, Tokens(cloud));
        }
        using (var cloud = new Cloud(Data))
        {
            var data = Phone.NewData();
            File.WriteAllText(Path.Combine(data, "settings"), "False\nFalse\nFalse\n"); // the options file: notifications off
            using var phone = LoggedIn(cloud, data);
            PhoneToken(cloud);
            Child.Until(() => Child.Tail(cloud.Log).Contains("listext3"), "the installations list");
            // After the installations list is requested, one more second leaves time for any
            // setToken to show.
            Thread.Sleep(1000);
            Assert.Equal(0, Sent(cloud));
        }
    }
}
