/*
 * Drives the app's Account tab through the harness's Phone and Cloud child processes, covering
 * login, login failures, logout, registration, the browser links and the jump to the Installations
 * tab. Helpers read the cloud's /state JSON to find an account and its push tokens, and wait until
 * the phone shows up on the push channel. Each test builds its own Cloud from inline account JSON
 * and disposes both processes, except one test that kills its cloud partway through so the servers
 * become unreachable.
 */
using System.Text.Json;
using System.Xml.Serialization;
using Xunit;

namespace LantaTec.Tests;

// Issue 4: the Account tab's jobs through the host and the cloud stand-in.
public class AccountTests
{
    /// <summary>
    /// The default account's JSON, reused by several clouds; its password is the one LoggedIn
    /// stores.
    /// </summary>
    const string Anna = "{\"email\":\"anna@example.org\",\"name\":\"Anna\",\"password\":\"secret1\"}";
    /// <summary>
    /// Three accounts: the default one, an inactive one (active false) for the not-active message,
    /// and one whose email holds a plus sign.
    /// </summary>
    static readonly string Data = "{\"accounts\":[" + Anna + ",{\"email\":\"ina@example.org\",\"password\":\"secret1\",\"active\":false},{\"email\":\"anna+home@example.org\",\"password\":\"secret1\"}]}";

    /// <summary>
    /// Parses the cloud's whole state and returns the first account whose email matches exactly;
    /// First throws if none matches, which fails the test.
    /// </summary>
    internal static JsonElement Account(Cloud c, string email = "anna@example.org") =>
        JsonDocument.Parse(c.State()).RootElement.GetProperty("accounts").EnumerateArray().First(a => a.GetProperty("email").GetString() == email);
    /// <summary>
    /// Reads the account's tokens array, so GetProperty throws if the cloud has not written one
    /// yet.
    /// </summary>
    internal static string[] Tokens(Cloud c, string email = "anna@example.org") => Account(c, email).GetProperty("tokens").EnumerateArray().Select(t => t.GetString()).ToArray();
    // The phone's install token, as the push channel registered it.
    internal static string PhoneToken(Cloud c) { Child.Until(() => JsonDocument.Parse(c.State()).RootElement.GetProperty("connected").GetArrayLength() > 0, "the phone on the push channel"); return JsonDocument.Parse(c.State()).RootElement.GetProperty("connected")[0].GetString(); }
    /// <summary>
    /// Starts a phone that is already logged in, without typing: the credentials file is written
    /// before the process starts, then the call waits for the tabbed activity. Callers pass data to
    /// seed other files first, as the logout test does with the address book.
    /// </summary>
    internal static Phone LoggedIn(Cloud c, string data = null)
    {
        data ??= Phone.NewData();
        // Written before new Phone so the file is already in place when the app starts.
        Phone.StoreLogin(data, "anna@example.org", "secret1");
        var p = new Phone(data, c);
        p.WaitFor("activity TabbedActivity");
        return p;
    }

    [Fact]
    public void LogIn_ShowsUserWritesCredentialsAndSendsToken()
    {
        using var cloud = new Cloud(Data);
        using var phone = new Phone(null, cloud);
        phone.WaitFor("activity TabbedActivity");
        phone.Do("type txtUsername anna+home@example.org"); // reserved characters reach the cloud as typed
        // The typed text ends in an escaped newline, so no tap on btnLogin is needed; the returned
        // screen is the one after login.
        var s = phone.Do("type txtPassword secret1\\n"); // Done on the password field
        Assert.Contains("txtLoggedInName EditText \"anna+home@example.org\"", s);
        // After a successful login the status image switches to its green variant; the failure
        // test checks for the red one.
        Assert.Contains("image=halfdot_green_nero", s);
        Assert.DoesNotContain("pnlLogin", s);
        var cred = File.ReadAllText(Path.Combine(phone.Data, "credentials.xml"));
        Assert.Contains("<username>anna+home@example.org</username>", cred);
        // The stored hash is sha256 of the email followed directly by the password, with no
        // separator, as StoreLogin builds it.
        Assert.Contains(Phone.Sha256("anna+home@example.orgsecret1"), cred);
        // The token is sent separately from the login, so the test first waits for the phone on
        // the push channel, then polls up to 15 seconds for the token to appear under the account.
        var token = PhoneToken(cloud);
        Child.Until(() => Tokens(cloud, "anna+home@example.org").Contains(token), "the token");
    }

    [Fact]
    public void LogInFailures_EachShowTheirMessage()
    {
        // Not declared with using, because the test disposes it partway through.
        var cloud = new Cloud(Data);
        using var phone = new Phone(null, cloud);
        phone.WaitFor("activity TabbedActivity");
        // Fills both fields, then taps login and returns the screen that follows.
        string Try(string user, string pw) { phone.Do("type txtUsername " + user); phone.Do("type txtPassword " + pw); return phone.Do("tap btnLogin"); }
        Assert.Contains("snackbar \"Authentication failed\"", Try("anna@example.org", "wrong1"));
        Assert.Contains("snackbar \"The user does not exist\"", Try("nobody@example.org", "secret1"));
        Assert.Contains("snackbar \"The user is not active\"", Try("ina@example.org", "secret1"));
        // A whitespace-only password, or a whitespace-only username on the next line, counts as
        // empty.
        Assert.Contains("snackbar \"Enter username and password\"", Try("anna@example.org", "   "));
        Assert.Contains("snackbar \"Enter username and password\"", Try(" ", "secret1"));
        // Killing the cloud makes otherwise valid credentials fail with the unreachable message.
        // The red status image and the login panel stay, and no credentials file is written.
        cloud.Dispose();
        var s = Try("anna@example.org", "secret1");
        Assert.Contains("snackbar \"Cannot reach the servers\"", s);
        Assert.Contains("image=halfdot_red_nero", s);
        Assert.Contains("pnlLogin", s);
        Assert.False(File.Exists(Path.Combine(phone.Data, "credentials.xml")));
    }

    [Fact]
    public void LogOut_ClearsLoginDropsTokenKeepsLocalEntries()
    {
        using var cloud = new Cloud("{\"accounts\":[" + Anna + "]}");
        var data = Phone.NewData();
        // One entry is marked as originally local and one is not. After logout only the local one
        // remains, with its remote flag cleared.
        var book = new List<deviceInfo> { new() { Impianto = "11", friendlyDesc = "Home", originallyLocal = true, canRemoteConnect = true }, new() { Impianto = "22", friendlyDesc = "Office", canRemoteConnect = true } };
        // Serialised with the same List<deviceInfo> serializer that reads the file back at the
        // end, so both sides agree on the layout.
        using (var w = new StreamWriter(Path.Combine(data, "addressbook.xml"))) new XmlSerializer(book.GetType()).Serialize(w, book);
        using var phone = LoggedIn(cloud, data);
        var token = PhoneToken(cloud);
        // The token must be registered before logout; otherwise the later check for an empty token
        // list would pass without proving anything.
        Child.Until(() => Tokens(cloud).Contains(token), "the token");
        phone.Do("tab navigation_account");
        var s = phone.Do("tap btnLogout");
        Assert.Contains("image=halfdot_red_nero", s);
        Assert.Contains("txtUsername EditText", s);
        // The credentials file still exists but no longer holds a username element.
        Assert.DoesNotContain("<username>", File.ReadAllText(Path.Combine(data, "credentials.xml")));
        Child.Until(() => Tokens(cloud).Length == 0, "the token to go");
        var kept = (List<deviceInfo>)new XmlSerializer(book.GetType()).Deserialize(new StringReader(File.ReadAllText(Path.Combine(data, "addressbook.xml"))));
        Assert.Equal("11", Assert.Single(kept).Impianto);
        Assert.False(kept[0].canRemoteConnect);
    }

    [Fact]
    public void Register_NewAccountCanLogIn_TakenEmailShowsCloudMessage()
    {
        using var cloud = new Cloud("{\"accounts\":[" + Anna + "]}");
        using var phone = new Phone(null, cloud);
        phone.WaitFor("activity TabbedActivity");
        // Opens the registration web view, moves to the form, fills all four fields with the
        // password typed twice, taps create and returns that screen.
        string Create(string name, string email, string pw)
        {
            Assert.Contains("account_nuovo_webview WebView", phone.Do("tap btnRegister"));
            phone.Do("tap creaaccount_button");
            phone.Do("type nuovoaccount_conferma_username_textview " + name);
            phone.Do("type nuovoaccount_conferma_email_textview " + email);
            phone.Do("type nuovoaccount_conferma_password_textview " + pw);
            phone.Do("type nuovoaccount_conferma_confirmpassword_textview " + pw);
            return phone.Do("tap createaccount_button");
        }
        // Query characters in the name and password, and a long top-level domain, reach the cloud as typed.
        Create("Bob & Co", "bob@example.info", "bob%pass\"");
        Assert.Contains("message \"Account created. Check your e-mail to confirm it.\"", phone.WaitFor("Account created"));
        // Confirming the dialog closes both the form and the web view.
        var s = phone.Do("dialog positive");
        Assert.DoesNotContain("createaccount_button", s);
        Assert.DoesNotContain("account_nuovo_webview", s);
        // The name is stored with its ampersand and spaces intact.
        Assert.Equal("Bob & Co", Account(cloud, "bob@example.info").GetProperty("name").GetString());
        // Registering an email that already exists gets the cloud's refusal, shown as a snackbar.
        Create("Ann", "anna@example.org", "other12");
        Assert.Contains("snackbar \"Email already registered\"", phone.WaitFor("Email already registered"));
        phone.Do("back");
        phone.Do("type txtUsername bob@example.info");
        phone.Do("type txtPassword bob%pass\"");
        // The new account logs in with a password that contains a percent sign and a quote.
        Assert.Contains("txtLoggedInName EditText \"bob@example.info\"", phone.Do("tap btnLogin"));
    }

    [Fact]
    public void Register_OwnChecksShowTheirMessages()
    {
        // No cloud is attached, so the form's messages here come from the app's own checks.
        using var phone = new Phone();
        phone.WaitFor("activity TabbedActivity");
        phone.Do("tap btnRegister");
        phone.Do("tap creaaccount_button");
        string Try(string name, string email, string pw, string confirm)
        {
            phone.Do("type nuovoaccount_conferma_username_textview " + name);
            phone.Do("type nuovoaccount_conferma_email_textview " + email);
            phone.Do("type nuovoaccount_conferma_password_textview " + pw);
            phone.Do("type nuovoaccount_conferma_confirmpassword_textview " + confirm);
            return phone.Do("tap createaccount_button");
        }
        const string badPw = "snackbar \"The password needs 6 characters or more, without & or |\"";
        // Five characters is one short of the minimum length.
        Assert.Contains(badPw, Try("Bob", "bob@example.org", "abc12", "abc12"));
        Assert.Contains(badPw, Try("Bob", "bob@example.org", "abc&123", "abc&123"));
        Assert.Contains(badPw, Try("Bob", "bob@example.org", "abc|123", "abc|123"));
        Assert.Contains("snackbar \"The passwords do not match\"", Try("Bob", "bob@example.org", "abc123", "abc124"));
        // With no cloud attached, an email without a dot after the at sign yields the generic
        // failure message.
        Assert.Contains("snackbar \"The account could not be created\"", Try("Bob", "bob@example", "abc123", "abc123"));
        // A whitespace-only name counts as an empty field.
        Assert.Contains("snackbar \"Fill in every field\"", Try(" ", "bob@example.org", "abc123", "abc123"));
    }

    [Fact]
    public void WebPages_OpenInTheBrowser()
    {
        const string ui = "browser: https://api.vendor.example/sinottico2.0/UI/";
        // The logged-out phone is disposed before the logged-in one starts.
        using (var phone = new Phone())
        {
            phone.WaitFor("activity TabbedActivity");
            Assert.Contains(ui + "recoverPassword.php", phone.Do("tap btnPasswordReset"));
        }
        using var cloud = new Cloud("{\"accounts\":[" + Anna + "]}");
        using var p = LoggedIn(cloud);
        p.Do("tab navigation_account");
        Assert.Contains(ui + "cambioPassword.php", p.Do("tap btnLostPasswordLink"));
        Assert.Contains(ui + "listImpianti.php", p.Do("tap btnElencoImpianti"));
        // When logged in, btnRegister opens the installations list page instead of registration.
        Assert.Contains(ui + "listImpianti.php", p.Do("tap btnRegister"));
    }

    [Fact]
    public void GoToInstallations_ShowsTheInstallationsTab()
    {
        using var cloud = new Cloud("{\"accounts\":[" + Anna + "]}");
        using var phone = LoggedIn(cloud);
        phone.Do("tab navigation_account");
        var s = phone.Do("tap btnVaiImpianti");
        // The tab with id navigation_logout is labelled Installations and is now the checked one.
        Assert.Contains("navigation_logout BottomNavigationItemView \"Installations\" [checked]", s);
        Assert.Contains("btnNuovoImpianto Button", s);
        Assert.DoesNotContain("btnVaiImpianti", s);
    }
}
