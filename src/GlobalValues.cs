/*
 * Holds the app's shared model classes and a static store of global state. deviceInfo records make
 * up ramDevices and the address book, while dlDevice mirrors a server device listing with every
 * value kept as a string. GlobalValues keeps the user options, which saveOptions writes one per
 * line to a "settings" file and loadOptions reads back in the same order. It also keeps the login
 * hash, the push token and the server host from which every endpoint URL is built. Requests are
 * signed by getAuthToken from a hash, a timestamp and a salt, and the UI helpers drive the loading
 * overlay and dialogs through mainVC on the UI thread.
 */
using Android.App;
using Android.Content;
using Android.Gms.Extensions;
using Android.Gms.Maps.Model;
using Android.Widget;
using AndroidX.AppCompat.App;
using Firebase.Messaging;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
namespace LantaTec
{
    /// <summary>
    /// An id and description pair, used for the slaves and masters lists of deviceInfo.
    /// </summary>
    [Serializable]
    public class deviceInfoIdDesc
    {
        public string id;
        public string description;
    }


    /// <summary>
    /// A stored device record. Latitude and originallyLocal go through properties that wrap private
    /// fields, and coords is derived from both coordinates.
    /// </summary>
    [Serializable]
    public class deviceInfo
    {

        public bool isPending;
        public string MACAddress;
        public int type;
        private bool _originallyLocal = false; // if it is true, it does not mean type = LAN! It means it has been a local device!
        public bool isMaster;
        public bool canRemoteConnect;

        public bool GeoLocalization;
        public bool Notifications;

        public string LocalIpAddress;
        public string friendlyDesc;
        public string password;
        public string username;
        public string remoteUrl;

        public string Impianto;

        public bool existFileIOTLocal;
        //used just if type=LAN
        //used also to save position of remote devices.
        private float _Latitude = 0.0F;
        public float Longitude = 0;
        public int Status = 0;

        public bool originallyLocal
        {
            get { return this._originallyLocal; }
            set { this._originallyLocal = value; }
        }
        public float Latitude
        {
            get { return this._Latitude; }
            set { this._Latitude = value; }
        }
        /// <summary>
        /// Builds a new LatLng on every read, so changing the returned value does not move the
        /// device.
        /// </summary>
        public LatLng coords
        {
            get { return new LatLng(this.Latitude, this.Longitude); }
        }

        /// <summary>
        /// True for IOT-type devices with no password. isLocaleCompleto is the complement among IOT
        /// devices, and both return false for any other type.
        /// </summary>
        public bool isLocaleSalvatodaRicerca()
        {
            return this.type == (int)TypeDevices.IOT && this.password == null;
        }
        public bool isLocaleCompleto()
        {
            return this.type == (int)TypeDevices.IOT && this.password != null;
        }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them right away.
        /// </summary>
        public List<deviceInfoIdDesc> slaves = new List<deviceInfoIdDesc>();
        public List<deviceInfoIdDesc> masters = new List<deviceInfoIdDesc>();
    }

    public class remoteUrl
    {
        public string Url { get; set; }
    }




    /// <summary>
    /// Device data as received from the server, with every field kept as text.
    /// </summary>
    public class dlDevice
    {
    public string Nome {get;set;}
    public string MAC {get;set;}
    public string IP { get; set;}
    public string Tipo { get;set;}
    public string Latitude { get;set;}
    public string Longitude { get;set;}
    public string Status { get;set;}
    public string Geolocalization { get;set;}
    public string Notifications { get;set;}
    public string Role { get; set; }
    public string UserStatus { get; set; }
    /// <summary>
    /// True only when Notifications is exactly "1". Values such as "true" or "01" give false.
    /// </summary>
    public bool NotificationsEnabled {
            get { if(Notifications!=null && Notifications=="1")
                    return true;
                return false;
            }
           
        }
        /// <summary>
        /// Same rule as NotificationsEnabled: only the text "1" counts as enabled.
        /// </summary>
        public bool GeolocalizationEnabled
        {
            get
            {
                if (Geolocalization != null && Geolocalization == "1")
                    return true;
                return false;
            }

        }

        public string Impianto { get; set; }
        public string idmasters { get; set; }
        public string idmastersDescription { get; set; }
        public string idslaves { get; set; }
        public string idslavesDescription { get; set; }


    }

    ////////////////
    public static class GlobalValues
    {
        /// <summary>
        /// These defaults apply until loadOptions finds a settings file. Fields read from the file
        /// replace them in file order.
        /// </summary>
        public static bool showTutorial = true;
        public static bool useNewServer = true;
        public static bool reloadOnRotate = false;
        public static bool showadvancedoption = false;
        public static bool enableGeoLoc = false;
        public static int MIN_IOT_FW_CREDENTIAL_CHECK = 130;
        public static bool enableNotifications = true;
        public static bool debugMode = false;
        public static bool expertMode = true;
        public static bool discardWebview = false;
        public static string selectedLanguage = "";
        public static bool canReceivePush = false;
        public static int setWebviewVersion = 0;
        public static int groupMode = 0;
        /// <summary>
        /// Resource.String members are integer ids, so these values hold the id as text, not the
        /// label. Callers must parse the value back to look up the localized text.
        /// </summary>
        public static Dictionary<string,string> supportedGroupModeIOT = new Dictionary<string,string>() { {"1",Resource.String.groupmode1.ToString()}, { "2", Resource.String.groupmode2.ToString()} };
        public static bool mBarDomotico = true;
        public static bool mBarAntifurto = true;
        public static bool mBarIOT = true;

        //opzioni domotica
        public static string optDom_THERMOSTATSTYLE = "round";
        public static Dictionary<string, string> thermostatStyleOPTDomotica = new Dictionary<string, string>() { { "round", Resource.String.thermostatStyleRound.ToString() }, { "square", Resource.String.thermostatStyleSquare.ToString() }, { "adaptive", Resource.String.thermostatStyleAdaptive.ToString() } };
        public static bool optDom_DEVICEGROUP = false;
        public static string optDom_DEVICESIZE = "adaptive"; //uniform|adaptive
        /// <summary>
        /// "adaptive" reuses the thermostatStyleAdaptive resource id for its label.
        /// </summary>
        public static Dictionary<string, string> deviceSizeOPTDomotica = new Dictionary<string, string>() { { "uniform", Resource.String.deviceSizeUniform.ToString() }, { "adaptive", Resource.String.thermostatStyleAdaptive.ToString() } };
        public static string optDom_CLICKTYPE = "switch"; 
        public static Dictionary<string, string> clickTypeOPTDomotica = new Dictionary<string, string>() { { "switch", Resource.String.clickTypeSwitch.ToString() }, { "button", Resource.String.clickTypeButton.ToString() } };
        public static bool optDom_SHADOWS = true;
        public static bool optDom_SHOWIOT = false;
        public static bool optDom_HOTELMODE = false;

        public static deviceInfo deviceInfoCurrent = null;
        public static Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>> cookiesdictCurrent = null;

        public static string curToken;

        /// <summary>
        /// Starts as the hash of a built-in username and password joined together. getAuthToken
        /// signs requests with it until logout sets it to null.
        /// </summary>
        public static string unpwdHash = extensions.sha256("demo.user@vendor.exampleDEMO_PASSWORD_PLACEHOLDER");
        public static string username = "demo.user@vendor.example";
        /// <summary>
        /// Appended as the last part of every string hashed by getAuthToken.
        /// </summary>
        public static string cryptoSalt = "CRYPTO_SALT_PLACEHOLDER";
        /// <summary>
        /// Read from the package info when the class is first used, so Application.Context must
        /// already be available then.
        /// </summary>
        internal static string version = Android.App.Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Android.App.Application.Context.ApplicationContext.PackageName, 0).VersionName;

        /// <summary>
        /// Plain-text options file in the personal folder, one value per line, in the order
        /// saveOptions writes them.
        /// </summary>
        static string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "settings");


        private static ReachabilityHelper _rh = null;
        public static List<deviceInfo> ramDevices = new List<deviceInfo>();
        /// <summary>
        /// Assigning this field directly skips the badge update that the loggedIn setter performs.
        /// </summary>
        public static bool _loggedIn = false;

        public static List<remoteNotification> RemNotifications;

        /// <summary>
        /// Most UI helpers check this for null. CancelButton and DisableMessageVersion use it
        /// directly, so it must be set before they are called.
        /// </summary>
        internal static TabbedActivity mainVC;

        static string oldConnectionHost = "legacy.vendor.example";
        static string newConnectionHost = "api.vendor.example";
        static string debugConnectionHost = "staging.vendor.example";
        public static string directConnectionDomoticaIp = "192.168.1.10";
        public static string directConnectionAntifurtoIp = "192.168.100.1";
        public static string directConnectionLocaleIp = "192.168.1.100";
        public static string directConnectionMulticastIp = "224.0.0.1";

        /// <summary>
        /// Creates the helper on first access and reuses it afterwards. ReachabilityHelper reads
        /// the network state in its constructor, so the values reflect that first access.
        /// </summary>
        public static ReachabilityHelper rh
        {
            get
            {
                if (_rh == null)
                    _rh = new ReachabilityHelper();
                return _rh;
            }
        }

        /// <summary>
        /// Each endpoint is rebuilt from connectionHost on every read, so changing useNewServer or
        /// debugMode redirects all requests at once.
        /// </summary>
        public static string remoteServerUrl
        {
            get
            {
                return "https://" + connectionHost + "/sinottico2.0/API/getinfo.php";
            }
        }

        public static string remoteImpiantiAddUrl
        {
            get
            {
                return "https://" + connectionHost + "/sinottico2.0/API/getinfoAPP.php";
            }
        }

        public static string remoteUtentiuUrl
        {
            get
            {
                return "https://" + connectionHost + "/sinottico2.0/setUtentiAPP.php";
            }
        }
        public static string remoteImpiantiIOTSave
        {
            get
            {
                return "https://" + connectionHost + "/sinottico2.0/API/setMeshInfo.php";
            }
        }
        public static string remoteImpiantiIOTRead
        {
            get
            {
                return "https://" + connectionHost + "/sinottico2.0/API/getMeshInfo.php";
            }
        }

        public static string remoteChangePlantNameSave
        {
            get
            {
                return "https://" + connectionHost + "/sinottico2.0/API/changeplantname.php";
            }
        }



        /// <summary>
        /// The setter refreshes the login badge on the main activity whenever mainVC exists.
        /// </summary>
        public static bool loggedIn
        {
            get { return _loggedIn; }
            set
            {
                _loggedIn = value;
                if (mainVC != null)
                    mainVC.setLoggedinBadge();
            }
        }

        /// <summary>
        /// When useNewServer is false, the old host is used whatever debugMode says. Otherwise
        /// debugMode chooses between the debug host and the new host.
        /// </summary>
        public static string connectionHost
        {
            get
            {
                if (useNewServer == false)
                    return oldConnectionHost;
                else if (debugMode == false)
                    return newConnectionHost;
                else
                    return debugConnectionHost;
            }
        }


        /// <summary>
        /// Reads the settings file in the same line order that saveOptions writes. A shorter file
        /// leaves the fields past its end at their current values. Any parse error deletes the
        /// file, but fields set before the failing line keep their new values.
        /// </summary>
        public static void loadOptions()
        {

            if (!File.Exists(filename))
                return;

            try
            {
                using (StreamReader sr = new StreamReader(new FileStream(filename, FileMode.OpenOrCreate)))
                {
                    string curLine = sr.ReadLine();
                    // The first line has no null check. An empty file passes null to bool.Parse,
                    // which throws, and the catch then deletes the file.
                    reloadOnRotate = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        enableGeoLoc = false;
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        enableNotifications = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        debugMode = false;
                    curLine = sr.ReadLine();
                    // An empty line written for an unset language comes back as "", not null.
                    if (curLine != null)
                        selectedLanguage = curLine;
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        showTutorial = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        useNewServer = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        expertMode = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        discardWebview = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        setWebviewVersion = int.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        groupMode = int.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        showadvancedoption =bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        mBarDomotico = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        mBarAntifurto = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        mBarIOT = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_THERMOSTATSTYLE = curLine;
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_DEVICEGROUP = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_DEVICESIZE  = curLine;
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_CLICKTYPE = curLine;
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_SHADOWS = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_SHOWIOT = bool.Parse(curLine);
                    curLine = sr.ReadLine();
                    if (curLine != null)
                        optDom_HOTELMODE = bool.Parse(curLine);

                }
            }
            catch
            {
                System.Console.WriteLine("Error Parsing options");
                if (File.Exists(filename))
                    File.Delete(filename);
            }
        }

        /// <summary>
        /// Removes the push token first, while username and unpwdHash still hold values, because
        /// removeToken sends and signs with them. A failure there is only logged. Saved credentials
        /// are then cleared. The address book is saved back with only the originally local devices,
        /// each with remote connection turned off.
        /// </summary>
        public static void logout()
        {
            try
            {
                removeToken();
            }
            catch
            {
                System.Console.WriteLine("Unable to remove token for push notifications.");
            }
            authInfo clearedAuth = new authInfo();
            clearedAuth.hash = null;
            clearedAuth.username = null;

            AddressBookManager.SaveAuthinfo(clearedAuth);
            loggedIn = false;
            username = null;
            unpwdHash = null;
            var addbook = AddressBookManager.GetAddressBook().Where(x => x.originallyLocal).ToList();

            if (addbook?.Count > 0)
            {
                foreach (var dev in addbook)
                {
                    dev.canRemoteConnect = false;
                }
            }
            AddressBookManager.SaveAddressBook(addbook);
        }




        /// <summary>
        /// Replaces RemNotifications with whatever getNotificationsList returns, then refreshes the
        /// notifications badge if the activity exists.
        /// </summary>
        public static void getNotifications()
        {
            RemNotifications = ConnectionSupport.getNotificationsList();
            if (mainVC != null)
                mainVC.setNotificationsBadge();
        }


        /// <summary>
        /// Deletes the old file first, because OpenOrCreate does not truncate and a shorter new
        /// content would leave old trailing lines. The write order must stay in step with
        /// loadOptions, and any new option must be appended at the end.
        /// </summary>
        public static void saveOptions()
        {
            if (File.Exists(filename))
                File.Delete(filename);

            using (StreamWriter sw = new StreamWriter(new FileStream(filename, FileMode.OpenOrCreate)))
            {
                sw.WriteLine(reloadOnRotate.ToString());
                sw.WriteLine(enableGeoLoc.ToString());
                sw.WriteLine(enableNotifications.ToString());
                sw.WriteLine(debugMode.ToString());
                sw.WriteLine(selectedLanguage);
                sw.WriteLine(showTutorial.ToString());
                sw.WriteLine(useNewServer.ToString());
                sw.WriteLine(expertMode.ToString());
                sw.WriteLine(discardWebview.ToString());
                sw.WriteLine(setWebviewVersion.ToString());
                sw.WriteLine(groupMode.ToString());
                sw.WriteLine(showadvancedoption.ToString());
                sw.WriteLine(mBarDomotico.ToString());
                sw.WriteLine(mBarAntifurto.ToString());
                sw.WriteLine(mBarIOT.ToString());
                sw.WriteLine(optDom_THERMOSTATSTYLE.ToString());
                sw.WriteLine(optDom_DEVICEGROUP.ToString());
                sw.WriteLine(optDom_DEVICESIZE.ToString());
                sw.WriteLine(optDom_CLICKTYPE.ToString());
                sw.WriteLine(optDom_SHADOWS.ToString());
                sw.WriteLine(optDom_SHOWIOT.ToString());
                sw.WriteLine(optDom_HOTELMODE.ToString());
                sw.Close();
            }
        }


        /// <summary>
        /// Adds the signature under "hash" to the caller's dictionary, so a dictionary that already
        /// has that key makes Add throw. Blocks on .Result until the response body has been read.
        /// The same timestamp goes into both the hash and the request.
        /// </summary>
        public static string sendPostMessageToServer(Dictionary<string, string> data)
        {

            WebInterface wi = new WebInterface();
            DateTime datetime = DateTime.Now;

            data.Add("hash", GlobalValues.getAuthToken(datetime));

            Task<HttpResponseMessage> request = wi.MakePostRequest(remoteServerUrl,data,datetime);

            return (request.Result).Content.ReadAsStringAsync().Result;
        }




       /// <summary>
       /// Builds a GET URL from the data, signs it and downloads the reply as a string. A positive
       /// timeout selects WebClientWithTimeout; otherwise a WebClientEx with a new, empty cookie
       /// container is used. tmpHash signs with a caller-supplied hash instead of unpwdHash. Any
       /// error returns "", so an empty reply and a failure look the same to callers.
       /// </summary>
       public static string sendGetMessageToServer(Dictionary<string, string> data,string tmpHash=null,string api = null,int timeout = 0)
       {
            System.Net.WebClient client = null;

            if (timeout>0)
            {
                client = new ConnectionSupport.WebClientWithTimeout();
                ((ConnectionSupport.WebClientWithTimeout)client).Timeout = timeout;
            }
            else
            {
                client = new WebClientEx(new CookieContainer());
            }


            string finalurl = (api!=null? api: remoteServerUrl) + "?";

            foreach (var parameter in data)
            {
                // Only values are escaped, and a null value becomes an empty one. Example:
                // {command: setToken} gives
                // "...getinfo.php?command=setToken&hash=<token>&ts=<filetime>".
                finalurl = finalurl + parameter.Key + "=" + Uri.EscapeDataString(parameter.Value ?? "") + "&";
            }
            DateTime datetime = DateTime.Now;
            if (tmpHash == null)
                finalurl = finalurl + "hash=" + getAuthToken(datetime);
            else
                finalurl = finalurl + "hash=" + getAuthToken(datetime,tmpHash);

            // ts carries the same FILETIME value that went into the hash.
            finalurl = finalurl + "&ts=" + datetime.ToFileTimeUtc().ToString();

            try
            {
                return client.DownloadString(finalurl);
            }
            catch (Exception ex)
            {

                System.Console.WriteLine("error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Asks Firebase for a token only when none is cached, ignoring any error from that call,
        /// and stops if there is still no token. Because the method is async void, callers cannot
        /// wait for it or see whether the send worked.
        /// </summary>
        public static async void sendToken()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("command", "setToken");
            data.Add("tokenType", "0");
            if (curToken == null)
            {
                try
                {
                    var token = await FirebaseMessaging.Instance.GetToken().AsAsync<Java.Lang.String>();
                    if (token != null)
                        curToken = token.ToString();
                }
                catch (Exception) { }
            }
            if (curToken == null) return;
            data.Add("tokenValue", curToken);
            data.Add("email", username);
            sendGetMessageToServer(data,null);
            System.Console.WriteLine("Token correctly sent to the server");
        }

        /// <summary>
        /// If curToken is null, the value becomes empty in the URL, because sendGetMessageToServer
        /// replaces null values with "".
        /// </summary>
        public static void removeToken()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("command", "delToken");
            data.Add("tokenType", "0");
            data.Add("tokenValue", curToken);
            data.Add("email", username);
            sendGetMessageToServer(data,null);
            System.Console.WriteLine("Token correctly removed from the server");
        }
        /// <summary>
        /// Returns sha256 of "&lt;hash&gt;|&lt;FILETIME&gt;|&lt;salt&gt;". Example: FILETIME
        /// 133000000000000000 hashes "&lt;hash&gt;|133000000000000000|&lt;salt&gt;". After logout,
        /// unpwdHash is null and concatenation treats it as empty, so the hashed text starts with
        /// "|".
        /// </summary>
        public static string getAuthToken(DateTime dateTime,string tmpHash = null)
        {
            string authtoken;
            if (tmpHash == null)
                authtoken = extensions.sha256(unpwdHash + "|" + dateTime.ToFileTimeUtc().ToString() + "|" + cryptoSalt);
            else
                authtoken = extensions.sha256(tmpHash + "|" + dateTime.ToFileTimeUtc().ToString() + "|" + cryptoSalt);

            return authtoken;
        }

        /// <summary>
        /// Fragment references shared across the app. MyFirebaseMessagingService checks
        /// notificationsFragment for null before using it.
        /// </summary>
        internal static AddressBookFragment addressBookFragment;
        internal static NotificationsFragment notificationsFragment;
        internal static WiFiFragment wififragment;
        internal static AccountFragment accountfragment;
        internal static SettingsFragment settingsFragment;

        internal static float displayWidth;
        internal static bool showSplash = true;
        /// <summary>
        /// Shows the overlay on the UI thread with no progress value (-1) and with the cancel
        /// button hidden. Callers that want a cancel option must show it again through
        /// CancelButton.
        /// </summary>
        public static void ShowWait(string message = "Loading")
        {
            if (mainVC == null) return;
            mainVC.RunOnUiThread(() =>
            {
                if (mainVC != null)
                    mainVC.showLoadingOverlay(true);
                mainVC.SetOverlayText(message, -1);
                mainVC.GetCancelButton().Visibility = Android.Views.ViewStates.Gone;
            });
        }

        public static Android.Widget.Button CancelButton()
        {
            return mainVC.GetCancelButton();
        }

        /// <summary>
        /// Updates only the overlay text and percentage; it does not show or hide the overlay.
        /// </summary>
        public static void WaitingMessage(string message, int percent)
        {
            if (mainVC == null) return;
            mainVC.RunOnUiThread(() =>
            {
                mainVC.SetOverlayText(message, percent);
            });
        }


        /// <summary>
        /// Resets the text to "Loading" and the progress to -1, so the next ShowWait starts from
        /// the default state.
        /// </summary>
        public static void HideWait()
        {
            if (mainVC == null) return;
            mainVC.RunOnUiThread(() =>
            {
                if (mainVC != null)
                    mainVC.showLoadingOverlay(false);
                mainVC.SetOverlayText("Loading", -1);
            });
        }

        /// <summary>
        /// Shows a three-button dialog on the UI thread and returns a task that completes with the
        /// localized label of the pressed button. Callers compare the result against the same
        /// resource strings. "Install" also starts opening the support page without waiting for it.
        /// "Remind later" passes the MAC to setDisableMessageVersion before completing the task.
        /// </summary>
        public static Task<string> DisableMessageVersion(Android.Content.Context ctx,string dialogTitle,string dialogMessage,string MAC)
        {
        var taskCompletionSource = new TaskCompletionSource<string>();
            mainVC.RunOnUiThread(() =>
            {
                var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(ctx, Resource.Style.AlertDialogTheme);

                builder.SetTitle(dialogTitle);
                builder.SetMessage(dialogMessage);
                builder.SetNeutralButton(mainVC.Resources.GetString(Resource.String.ignoreString), (senderAlert, args) => {
                    taskCompletionSource.TrySetResult(mainVC.Resources.GetString(Resource.String.ignoreString));
                });
                builder.SetPositiveButton(mainVC.Resources.GetString(Resource.String.installString), (senderAlert, args) => {
                    taskCompletionSource.TrySetResult(mainVC.Resources.GetString(Resource.String.installString));

                    OpenBrowser(new Uri("https://support.vendor.example"));
                });

                builder.SetNegativeButton(mainVC.Resources.GetString(Resource.String.remindlaterstring), (senderAlert, args) => {

                    ConnectionSupport.setDisableMessageVersion(MAC);
                    taskCompletionSource.TrySetResult(mainVC.Resources.GetString(Resource.String.remindlaterstring));
                });
                Dialog dialog = builder.Create();
                dialog.Show();

        });
        return taskCompletionSource.Task;
        }
        /// <summary>
        /// Opens the address in the system's preferred browser.
        /// </summary>
        public static async Task OpenBrowser(Uri uri)
        {
            await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }
    }
}
