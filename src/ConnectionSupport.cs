/*
 * Connects the app to field devices and to a central server. For a saved or typed address, it
 * builds probe, login and home URLs, then fetches the probe endpoint and parses its XML into MAC,
 * type and version. It checks those values against the saved entry and either logs in with the
 * stored password or opens LoginActivity, finally starting a web view activity with the collected
 * cookies. Remote access goes through getCookie, which asks the connection host for a session
 * value when useNewServer is set. Shared state is GlobalValues (username, mainVC,
 * deviceInfoCurrent, cookiesdictCurrent), the address books and default shared preferences holding
 * the favourite and version-alert flags.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net.Wifi;
using Android.OS;
using Android.Security;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using LantaTec.ServiceClasses;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace LantaTec
{
    public static class ConnectionSupport
    {

        /// <summary>
        /// Appended to a host to form the probe URL; its response body is the XML that decodeXml
        /// parses.
        /// </summary>
        private static string probeScript = "/revealcode.php";
        private static string loginScript = "/loginapp.php";
        /// <summary>
        /// Indexed by APPTheme.getTypeByTheme in getHomeUrl, so that mapping must return 0 to 3 or
        /// the lookup throws IndexOutOfRangeException.
        /// </summary>
        private static string[] modeUrls = new string[] {"/_TS01/main.php", "/main.php", "/", "/maintenance"};

        static string getLoginUrl(string ipadd)
        {
            if (ipadd.StartsWith("http://", StringComparison.CurrentCulture) || ipadd.StartsWith("https://", StringComparison.CurrentCulture))
            {
                return ipadd + loginScript;
            }
            return "http://" + ipadd + loginScript;
        }

        /// <summary>
        /// Same scheme rule as getLoginUrl; doSavedConnect and doConnect use the result as the
        /// first request to a device.
        /// </summary>
        static string getProbeUrl(string ipadd)
        {
            if (ipadd.StartsWith("http://", StringComparison.CurrentCulture) || ipadd.StartsWith("https://", StringComparison.CurrentCulture))
            {
                return ipadd + probeScript;
            }
            return "http://" + ipadd + probeScript;
        }

        /// <summary>
        /// Builds the start page for the web view from the address plus a theme-dependent path;
        /// doLogin passes it as the url extra.
        /// </summary>
        static string getHomeUrl(string ipadd, int dType)
        {
            // The device type argument is replaced by the theme-derived index before it is used on
            // modeUrls.
            dType = APPTheme.getTypeByTheme(dType);

            if (ipadd.StartsWith("http://", StringComparison.CurrentCulture) || ipadd.StartsWith("https://", StringComparison.CurrentCulture))
            {
                return ipadd + modeUrls[dType];
            }
            return "http://" + ipadd + modeUrls[dType];
        }

        /// <summary>
        /// WebClient whose requests get a timeout in milliseconds; a Timeout of zero or less falls
        /// back to 4000. The cookie helpers below never set Timeout, so their requests use 4000.
        /// </summary>
        public class WebClientWithTimeout : WebClient
        {
            public int Timeout { get; set; }
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = Timeout > 0 ? Timeout : 4000;
                return request;
            }
        }

        /// <summary>
        /// Sends the MarkNotificationsRead command for the current username, then asks the main
        /// screen to refresh its badge. Only WebException is caught and logged; any other exception
        /// reaches the caller.
        /// </summary>
        public static void SetNotificationsRead()
        {
            WebClientEx wc = new WebClientEx(new CookieContainer());

            try
            {
                System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
                parameters.Add("email", GlobalValues.username);
                parameters.Add("command", "MarkNotificationsRead");

                // The reply is not inspected, so the badge refresh runs after any reply that does
                // not throw.
                string remoteNotRead = GlobalValues.sendGetMessageToServer(parameters, null, null);

                // mainVC is null until the main screen exists; the badge refresh is skipped then.
                if(GlobalValues.mainVC != null)
                {
                    GlobalValues.mainVC.setNotificationsBadge();
                }
            }
            catch (System.Net.WebException e)
            {
                System.Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Fetches the user's notifications with the GetNotifications command and parses them with
        /// Json.NET into remoteNotification objects.
        /// </summary>
        public static System.Collections.Generic.List<remoteNotification> getNotificationsList()
        {
            System.Collections.Generic.List<remoteNotification> notifications = new System.Collections.Generic.List<remoteNotification>();

            WebClientEx wc = new WebClientEx(new CookieContainer());

            try
            {
                System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
                parameters.Add("email", GlobalValues.username);
                parameters.Add("command", "GetNotifications");

                // The reply is wrapped in brackets so a comma-separated run of JSON objects parses
                // as one array; a reply of {"a":1},{"a":2} becomes a two-item list, and an empty
                // reply becomes [] and an empty list.
                string contentResult = "[" + GlobalValues.sendGetMessageToServer(parameters, null, null) + "]";

                notifications = JsonConvert.DeserializeObject<System.Collections.Generic.List<remoteNotification>>(contentResult);
            }
            catch (System.Net.WebException e)
            {
                System.Console.WriteLine(e.Message);
                return new System.Collections.Generic.List<remoteNotification>();
            }

            return notifications;
        }

        /// <summary>
        /// Sends DeleteAllNotifications for the current user; the reply is ignored and network
        /// errors are only logged.
        /// </summary>
        public static void DeleteRemoteNotifications()
        {

            WebClientEx wc = new WebClientEx(new CookieContainer());

            try
            {
                System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
                parameters.Add("email", GlobalValues.username);
                parameters.Add("command", "DeleteAllNotifications");

                GlobalValues.sendGetMessageToServer(parameters, null, null);
            }
            catch (System.Net.WebException e)
            {

                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Posts operation=getSystem and id_impianto as form fields to the connection host's /Main
        /// endpoint and reads systemId from the JSON reply. It returns a container holding that
        /// value as cookie systemId, with path / and the host as domain. A WebException yields an
        /// empty container; other exceptions, such as a malformed reply, propagate.
        /// </summary>
        public static CookieContainer GetCookieContainer(string idImpianto)
        {
            using (var wc = new WebClientWithTimeout())
            {
                // Sets TLS 1.2 process-wide before the request, which also affects later requests
                // made through ServicePointManager.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                CookieContainer cookies = new CookieContainer();

                var values = new NameValueCollection();
                values["operation"] = "getSystem";
                values["id_impianto"] = idImpianto;

                try
                {
                    byte[] bytes = wc.UploadValues("https://" + GlobalValues.connectionHost + "/Main", values);
                    // The response bytes are decoded with Encoding.Default before JSON parsing.
                    string responseText = Encoding.Default.GetString(bytes);

                    var response = JsonConvert.DeserializeObject<dynamic>(responseText);

                    string systemId = response["systemId"];


                    Cookie cookie = new Cookie("systemId", systemId, "/", GlobalValues.connectionHost);

                    cookies.Add(cookie);
                }
                catch (WebException)
                {
                }

                return cookies;
            }

        }

        /// <summary>
        /// Same request shape as GetCookieContainer but with operation getSystem2, and the returned
        /// value is stored as cookie tokenQueryString, the name doConnectLocale looks for.
        /// </summary>
        public static CookieContainer GetCookieContainerIOT(string idImpianto)
        {
            using (var wc = new WebClientWithTimeout())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                CookieContainer cookies = new CookieContainer();

                var values = new NameValueCollection();
                values["operation"] = "getSystem2";
                values["id_impianto"] = idImpianto;

                try
                {
                    byte[] bytes = wc.UploadValues("https://" + GlobalValues.connectionHost + "/Main", values);
                    string responseText = Encoding.Default.GetString(bytes);

                    var response = JsonConvert.DeserializeObject<dynamic>(responseText);

                    string systemId = response["systemId"];


                    Cookie cookie = new Cookie("tokenQueryString", systemId, "/", GlobalValues.connectionHost);

                    cookies.Add(cookie);
                }
                catch (WebException)
                {
                }

                return cookies;
            }

        }

        /// <summary>
        /// Returns the favourite device MAC from default shared preferences under FavouriteToken,
        /// or null when none is stored.
        /// </summary>
        public static string getFavourite()
        {
            Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);

            return prefs.GetString("FavouriteToken", null);
        }

        /// <summary>
        /// A null MAC is never a favourite, even when no favourite is stored, in which case both
        /// values would be null and compare equal.
        /// </summary>
        public static bool isFavourite(string MAC)
        {
            if (MAC == null)
            {
                return false;
            }

            string fav = getFavourite();
            if (fav == MAC)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Passing null removes the favourite key; Commit writes the change synchronously.
        /// </summary>
        public static void setFavourite(string MAC)
        {
            Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            Android.Content.ISharedPreferencesEditor edit = prefs.Edit();

            if (MAC == null)
            {
                edit.Remove("FavouriteToken");
            }
            else
            {
                edit.PutString("FavouriteToken", MAC);
            }

            edit.Commit();
        }


        /// <summary>
        /// Opens the favourite device. It proceeds only when on Wi-Fi or logged in. When logged in,
        /// it searches the address book by MACAddress and connects through the IoT path or
        /// doSavedConnect, with only_logged set so failures stay silent. If nothing matched, it
        /// searches the IoT book by RNMac. Each connect shows loadingOverlay2 for three seconds
        /// after the call returns.
        /// </summary>
        public static async Task OpenFavourite()
        {
            var profiles = Connectivity.ConnectionProfiles;

            // Both conditions must fail to stop, so being logged in without Wi-Fi still continues,
            // using the remote path.
            if (!profiles.Contains(ConnectionProfile.WiFi) && !GlobalValues.loggedIn)
            {
                return;
            }

            string MAC = getFavourite();

            if (MAC != null)
            {
                bool found = false;
                // When not logged in, found stays false and only the IoT book is searched.
                if (GlobalValues.loggedIn)
                {
                    var addressBook = AddressBookManager.GetAddressBook();

                    // The loop has no break, so every address-book entry with the favourite MAC is
                    // connected in turn.
                    foreach (var dev in addressBook)
                    {

                        if (dev.MACAddress == MAC)
                        {
                            // getCookie may contact the server and may set dev.remoteUrl, which
                            // doSavedConnect uses when connecting remotely.
                            System.Net.CookieContainer container = getCookie(dev);
                            GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Visible;

                            if (dev.type == (int)TypeDevices.IOT)
                            {
                                await ConnectToIOTDevice(dev.LocalIpAddress, dev.MACAddress, dev.Impianto);
                            }
                            else
                            {
                                // doSavedConnect toggles loadingOverlay itself, while
                                // loadingOverlay2 is managed here. The remote flag is true
                                // whenever the helper reports no Wi-Fi.
                                await doSavedConnect(GlobalValues.mainVC.loadingOverlay, dev, GlobalValues.mainVC, container, !GlobalValues.rh.isWifi, true);
                            }

                            // Keeps the second overlay visible for three seconds after the connect
                            // call returns, before hiding it.
                            await Task.Delay(3000);

                            GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Gone;
                            found = true;

                        }
                    }
                }

                if (!found)
                {
                    var iotBook = AddressBookManager.GetIOTBook();
                    foreach (var dev in iotBook)
                    {
                        // IoT book entries are matched on RNMac and connected without an Impianto
                        // value.
                        if (dev.RNMac == MAC)
                        {
                            GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Visible;

                            await ConnectToIOTDevice(dev.IpAddress, dev.RNMac, null);

                            await Task.Delay(3000);

                            GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Gone;
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Hands the address, MAC and Impianto to OpenIOTCheck. The method contains no await, so
        /// the returned task is complete once that call returns.
        /// </summary>
        public static async Task ConnectToIOTDevice(string ip_address, string MACAddress, string impianto)
        {
            var eldaDex = new lantatec_ios.ServiceClasses.EldaDex();
            eldaDex.OpenIOTCheck(ip_address, MACAddress, impianto, null);
            

        }

        /// <summary>
        /// Returns cookies for a device and may set device.remoteUrl. A null device gives an empty
        /// container. The remote branch runs when the helper reports no Wi-Fi or force_remote is
        /// true. Without the new server, it resolves remoteUrl once through GetRemoteUrl and uses
        /// no cookies. With it, it fetches the systemId or tokenQueryString cookie by device type
        /// and points remoteUrl at the host's /access.
        /// </summary>
        public static CookieContainer getCookie(deviceInfo device, bool force_remote = false)
        {
            if (device == null)
            {
                return new CookieContainer();
            }

            CookieContainer cookies = new CookieContainer();

            if (!GlobalValues.rh.isWifi | force_remote)
            {

                if (!GlobalValues.useNewServer)
                {

                    if (string.IsNullOrEmpty(device.remoteUrl))
                    {
                        // The looked-up URL is cached on the passed deviceInfo, so later calls
                        // skip the lookup. GetRemoteUrl returns null on a network error, which
                        // leaves remoteUrl empty for the next call; doSavedConnect checks for null
                        // before retrying remotely.
                        device.remoteUrl = GetRemoteUrl(device.MACAddress);
                    }

                    cookies = new CookieContainer();
                }
                else
                {
                    if (device.type == (int)TypeDevices.IOT)
                    {
                        cookies = GetCookieContainerIOT(device.Impianto);
                    }
                    else
                    {
                        cookies = GetCookieContainer(device.Impianto);
                    }


                    // Overwritten on every remote call under the new server, replacing any address
                    // stored before.
                    device.remoteUrl = "https://" + GlobalValues.connectionHost + "/access";
                }


            }
            else
            {

                // On Wi-Fi, remoteUrl is left untouched; the server is asked for cookies only when
                // useNewServer is set.
                if (!GlobalValues.useNewServer)
                {
                    cookies = new CookieContainer();
                }
                else
                {
                    if (device.type == (int)TypeDevices.IOT)
                    {
                        cookies = GetCookieContainerIOT(device.Impianto);
                    }
                    else
                    {
                        cookies = GetCookieContainer(device.Impianto);
                    }
                }
            }

            return cookies;
        }


        /// <summary>
        /// Probes the device and then logs in. The probe goes to remoteUrl when remote is true and
        /// to LocalIpAddress otherwise. A successful probe must report the saved MAC and a
        /// compatible type; doLogin then runs if a password is stored, else LoginActivity opens. A
        /// failed local attempt retries once remotely when canRemoteConnect allows. The retry
        /// always passes remote as true, so it cannot recurse again. only_logged suppresses every
        /// toast and screen except a successful login.
        /// </summary>
        public static async Task doSavedConnect(Android.Views.View loadingView, deviceInfo di, Android.Content.Context nav, CookieContainer container, bool remote = false, bool only_logged = false)
        {
            loadingView.Visibility = ViewStates.Visible;

            try
            {
                WebInterface wi = new WebInterface(container);

                string url;
                if (remote)
                {
                    url = getProbeUrl(di.remoteUrl);
                }
                else
                {
                    //ESEGUO IP INVECE URL
                    url = getProbeUrl(di.LocalIpAddress);
                }

                HttpResponseMessage responseProbe = null;
                // The timeout argument is 10 for remote probes and 4 for local ones.
                responseProbe = await wi.MakeGetRequest(url, remote ? 10 : 4, null);

                //PROBE VALIDA OPPURE TENTATIVO REMOTE
                if (responseProbe != null && responseProbe.StatusCode == HttpStatusCode.OK)
                {
                    string responseContent;
                    string[] probedevinfo;

                    responseContent = await responseProbe.Content.ReadAsStringAsync();
                    probedevinfo = decodeXml(responseContent);

                    // Length 3 rules out the empty array decodeXml returns for unknown types or
                    // parse errors. Index 1 always holds an integer written by decodeXml, so
                    // int.Parse succeeds. The MAC comparison is exact and case-sensitive.
                    if (probedevinfo != null && probedevinfo.Length == 3 && isTypeOk(di.type, int.Parse(probedevinfo[1])) && (probedevinfo[0] == di.MACAddress))
                    {
                        if (di.password != null)
                        {
                            // doLogin either starts the web view or clears the stored password and
                            // routes to LoginActivity.
                            await doLogin(nav, di, remote, container, only_logged);
                        }
                        else {
                            if (!only_logged)
                            {
                                var intent = new Intent(nav, typeof(LoginActivity));
                                // LoginActivity reads the device from this global, so it must be
                                // set before StartActivity.
                                GlobalValues.deviceInfoCurrent = di;
                                intent.PutExtra("remoteLogin", remote);
                                nav.StartActivity(intent);
                            }
                        }


                    }
                    else {

                        // A reachable device with a different MAC or type is treated like a miss:
                        // local attempts fall back to remote, remote attempts report an error.
                        if (!remote && di.canRemoteConnect)
                        {
                            // force_remote makes getCookie take the remote branch even on Wi-Fi,
                            // refreshing cookies and possibly remoteUrl.
                            var remoteContainer = getCookie(di, true);
                            await doSavedConnect(loadingView, di, nav, remoteContainer, true, only_logged);
                        }
                        else {
                            if (!only_logged)
                            {
                                if (remote)
                                {
                                    MakeToast(Resource.String.error_connection_not_finished);
                                }
                                else {
                                    MakeToast(Resource.String.error_not_found);
                                }

                            }
                        }

                        return;
                    }
                }
                else
                {
                    // This fallback additionally requires a fresh ReachabilityHelper to report
                    // online, and a non-null remoteUrl after getCookie has run.
                    if (!remote && di.canRemoteConnect && new ReachabilityHelper().isOnline)
                    {
                        var remoteContainer = getCookie(di, true);
                        // remoteUrl can still be null here when the old-server lookup failed.
                        if (di.remoteUrl != null)
                        {
                            await doSavedConnect(loadingView, di, nav, remoteContainer, true, only_logged);
                        }
                        else {
                            if (!only_logged)
                            {
                                MakeToast(Resource.String.error_connection_remoteUrl_nopresent);
                            }
                        }

                        return;
                    }
                    else {
                        if (!only_logged)
                        {
                            MakeToast(Resource.String.error_connection_not_finished);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including XML, parse or network errors, ends in the generic
                // message unless only_logged is set.
                if (!only_logged)
                {
                    MakeToast(Resource.String.error_generic);
                }
            }
            finally
            {
                // Runs on every path, including the early returns and after a nested remote
                // attempt that has already hidden the view.
                loadingView.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// A device saved as BRARERIO accepts any probed type except AF927; every other saved type
        /// needs an exact match. Saved BRARERIO with probed TS01 gives true; saved TS01 with probed
        /// BRARERIO gives false.
        /// </summary>
        public static bool isTypeOk(int dbtype, int remotetype)
        {
            if (dbtype == (int)TypeDevices.BRARERIO && remotetype != (int)TypeDevices.AF927)
            {
                return true;
            }
            return dbtype == remotetype;
        }

        /// <summary>
        /// Reads the macaddress, devtype and version children of the XML root and returns them as
        /// [MAC, numeric type, version]. An unknown devtype or any exception returns an empty
        /// array. It also updates the ShowAlertMessageVersion preference, so every successful probe
        /// can change that flag.
        /// </summary>
        public static string[] decodeXml(string xml)
        {



            try
            {
                string[] probeInfo = new string[3];
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                XmlElement root = doc.DocumentElement;

                probeInfo[0] = root.SelectSingleNode("macaddress").InnerText;

                int type;
                string devtype = root.SelectSingleNode("devtype").InnerText;
                // Matching is case-insensitive through ToUpper; WBS and TS0X-ARM both map to
                // BRARERIO.
                if (devtype.ToUpper() == "TS01")
                {
                    type = (int)TypeDevices.TS01;
                }
                else if (devtype.ToUpper() == "WBS" || devtype.ToUpper() == "TS0X-ARM")
                {
                    type = (int)TypeDevices.BRARERIO;
                }
                else if (devtype.ToUpper() == "AF927")
                {
                    type = (int)TypeDevices.AF927;
                }
                else
                {
                    type = -1;
                    // Unknown types return before the version is read, so the alert preference is
                    // not touched.
                    return new string[] { };
                }

                //Controllo versione minima supportata
                string software_version = root.SelectSingleNode("version").InnerText;

                probeInfo[1] = type.ToString();
                probeInfo[2] = software_version;

                // The flag is looked up under DisableMessageVersion- followed by the first
                // character of the version string. An empty version throws here and ends in the
                // catch.
                if (!getDisableMessageVersion(software_version[0].ToString()))
                {
                    //Monitoro se versioni differenti
                    if (APPTheme.Current() != (int)APPTheme.ThemeColor.iot)
                    {

                        if (type == (int)TypeDevices.TS01 || type == (int)TypeDevices.BRARERIO)
                        {
                            int version = 0;

                            // For TS01 and BRARERIO, the text before the first '-' is the version
                            // number. For example, 516-3 gives 516, which is below 517 and raises
                            // the alert; 520-1 leaves the flag as it was rather than clearing it.
                            string[] versionParts = software_version.Split("-");

                            if (versionParts.Length > 0)
                            {
                                // A non-numeric prefix makes int.Parse throw, so the probe is
                                // rejected with an empty array.
                                version = int.Parse(versionParts[0]);

                                if (version < 517)
                                {
                                    setShowAlertMessageVersion(true);
                                }
                            }
                        }
                        else if (type == (int)TypeDevices.AF927)
                        {
                            string versionAfterBracket = "";
                            // For AF927, the number is read after the first '[' and before the
                            // next '.', with any v removed. For example, abc[v202.1] gives
                            // v202.1], then v202, then 202, which is below 203 and raises the
                            // alert.
                            string[] versionParts = software_version.Split("[");

                            // Without a '[' no check runs and the flag keeps its previous value.
                            if (versionParts.Length > 1)
                            {
                                versionAfterBracket = versionParts[1];

                                versionParts = versionAfterBracket.Split(".");

                                if (versionParts.Length > 0)
                                {
                                    int version = int.Parse(versionParts[0].ToLower().Replace("v", ""));

                                    if (version < 203)
                                    {
                                        setShowAlertMessageVersion(true);
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        // The IoT theme always clears the alert, whatever the version.
                        setShowAlertMessageVersion(false);
                    }
                }
                else
                {
                    // A set suppression flag also clears the alert.
                    setShowAlertMessageVersion(false);
                }



                return probeInfo;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return new string[] { };
            }
        }

        /// <summary>
        /// Returns the per-key suppression flag, false when unset.
        /// </summary>
        public static bool getDisableMessageVersion(string Mac)
        {
            Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);

            return prefs.GetBoolean("DisableMessageVersion-" + Mac, false);
        }

        /// <summary>
        /// Only sets the suppression flag to true; nothing here clears it again.
        /// </summary>
        public static void setDisableMessageVersion(string MAC)
        {
            Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            Android.Content.ISharedPreferencesEditor edit = prefs.Edit();

            edit.PutBoolean("DisableMessageVersion-" + MAC, true);

            edit.Commit();
        }

        /// <summary>
        /// A single flag shared by all devices, so the most recently probed device decides its
        /// value.
        /// </summary>
        public static bool getShowAlertMessageVersion()
        {
            Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);

            return prefs.GetBoolean("ShowAlertMessageVersion", false);
        }

        public static void setShowAlertMessageVersion(bool active)
        {
            Context context = Android.App.Application.Context;
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            Android.Content.ISharedPreferencesEditor edit = prefs.Edit();
            edit.PutBoolean("ShowAlertMessageVersion", active);

            edit.Commit();
        }

        /// <summary>
        /// Asks the server for a device's remote address with command url and the MAC as given, and
        /// returns the Url field of the JSON reply. A network error gives null.
        /// </summary>
        public static string GetRemoteUrl(string mac)
        {
            string macAddress = mac.ToLower();

            WebClientEx wc = new WebClientEx(new CookieContainer());

            try
            {
                System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
                parameters.Add("command", "url");
                parameters.Add("mac", mac);
                parameters.Add("email", GlobalValues.username);

                string contentResult = GlobalValues.sendGetMessageToServer(parameters, null, null);

                remoteUrl result;

                result = JsonConvert.DeserializeObject<remoteUrl>(contentResult);

                return result.Url;
            }
            catch (System.Net.WebException e)
            {
                System.Console.WriteLine(e.Message);

                return null;
            }
        }


        /// <summary>
        /// Fetches the user's systems with command listext3 and builds deviceInfo entries. It skips
        /// refused invitations, parses coordinates and links slave and master pairs. It then drops
        /// slaves whose master is also in the list, so those systems appear only through their
        /// master. An empty reply or a network error gives an empty list; parse errors propagate.
        /// </summary>
        public static System.Collections.Generic.List<deviceInfo> getRemoteDevicesList()
        {
            System.Collections.Generic.List<deviceInfo> devices = new System.Collections.Generic.List<deviceInfo>();
            System.Collections.Generic.List<deviceInfo> devicesResult = new System.Collections.Generic.List<deviceInfo>();

            WebClientEx wc = new WebClientEx(new CookieContainer());

            try
            {
                System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
                parameters.Add("email", GlobalValues.username);
                parameters.Add("command", "listext3");

                string contentResult = GlobalValues.sendGetMessageToServer(parameters, null, null);
                if (contentResult == "")
                {
                    return devices;
                }

                System.Collections.Generic.List<dlDevice> dldevices = JsonConvert.DeserializeObject<System.Collections.Generic.List<dlDevice>>(contentResult);


                foreach (dlDevice dld in dldevices)
                {

                    if (dld.Role != "1" && dld.UserStatus == "9")
                    {
                        //If I'm not the owner of the system and my invite has been refused the system do not appear
                        System.Console.WriteLine("Refused invite found. Excluding it from the list.");
                        continue;
                    }

                    float lat = 0;
                    float lon = 0;

                    // Parsing uses the invariant culture, so 45.5 reads the same on any phone
                    // locale; a missing value stays 0.
                    if (!String.IsNullOrEmpty(dld.Latitude))
                    {
                        lat = float.Parse(dld.Latitude, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat);
                    }

                    if (!String.IsNullOrEmpty(dld.Longitude))
                    {
                        lon = float.Parse(dld.Longitude, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat);
                    }

                    // Null id or description lists become empty arrays so the count checks below
                    // can run.
                    string[] idslaves = dld.idslaves != null ? dld.idslaves.Split(",") : new string[] { };
                    string[] idslavesDescription = dld.idslavesDescription != null ? dld.idslavesDescription.Split(",") : new string[] { };

                    string[] idmasters = dld.idmasters != null ? dld.idmasters.Split(",") : new string[] { };
                    string[] idmastersDescription = dld.idmastersDescription != null ? dld.idmastersDescription.Split(",") : new string[] { };

                    // Tipo and Status go through int.Parse, so a non-numeric value throws and ends
                    // the whole call. isPending marks a non-owner whose UserStatus is 0.
                    deviceInfo di = new deviceInfo { 
                        Latitude = lat, 
                        Impianto = dld.Impianto, 
                        Longitude = lon, 
                        friendlyDesc = dld.Nome, 
                        type = int.Parse(dld.Tipo), 
                        MACAddress = dld.MAC, 
                        LocalIpAddress = dld.IP, 
                        Status = int.Parse(dld.Status), 
                        Notifications = dld.NotificationsEnabled, 
                        GeoLocalization = dld.GeolocalizationEnabled, 
                        isPending = (dld.UserStatus == "0" && dld.Role != "1"), 
                        isMaster = false 
                    };

                    // Pairs are built only when ids and descriptions have the same nonzero count.
                    // For example, ids a,b with description X produce no slaves at all.
                    if (idslaves.Length == idslavesDescription.Length && idslaves.Length != 0)
                    {
                        for (int i = 0; i < idslaves.Length; i++)
                        {
                            deviceInfoIdDesc slave = new deviceInfoIdDesc{ id = idslaves[i], description = idslavesDescription[i] };

                            di.slaves.Add(slave);
                        }
                    }

                    if (idmasters.Length == idmastersDescription.Length && idmasters.Length != 0)
                    {
                        for (int i = 0; i < idmasters.Length; i++)
                        {
                            deviceInfoIdDesc master = new deviceInfoIdDesc { id = idmasters[i], description = idmastersDescription[i] };

                            di.masters.Add(master);
                        }
                    }
                    devices.Add(di);
                }

                // Only the first slave or master id is consulted. A device with slaves is always
                // kept and marked isMaster only when that slave is present. For example, if A
                // lists slave B and B lists master A, A is kept as master and B is dropped; if A
                // is missing, B is kept.
                foreach(var device in devices)
                {
                    //master
                    if (device.slaves.Count > 0)
                    {
                        if (FindImpianto(devices, device.slaves[0].id))
                        {
                            device.isMaster = true;
                        }

                        devicesResult.Add(device);
                    }
                    else {

                        //slave
                        if (device.masters.Count > 0)
                        {
                             if (!FindImpianto(devices, device.masters[0].id))
                            {
                                devicesResult.Add(device);

                            }
                        }
                        else {
                            devicesResult.Add(device);
                        }
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                System.Console.WriteLine(e.Message);

                return new System.Collections.Generic.List<deviceInfo>();
            }
            return devicesResult;

        }

        /// <summary>
        /// Linear search comparing each device's Impianto with the code using string.Equals, an
        /// ordinal, case-sensitive match.
        /// </summary>
        public static bool FindImpianto(System.Collections.Generic.List<deviceInfo> devices, string codeSearch)
        {
            foreach(deviceInfo device in devices)
            {
                if (device.Impianto.Equals(codeSearch))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Connects to a typed address. It validates the host, probes it and requires the reported
        /// type to match type_device: 1 for TS01 or BRARERIO, 2 for AF927. A MAC already in the
        /// address book updates the stored IP and then logs in or asks for credentials. An unknown
        /// MAC opens LoginActivity with a new entry. Every failure shows error_invalid_device.
        /// </summary>
        public static async Task doConnect(Android.Views.View loadingView, string ipadd, Android.Content.Context nav, int type_device, bool savedConnection = false)
        {
            loadingView.Visibility = ViewStates.Visible;

            try
            {
                if (!isValidHost(ipadd))
                {
                    MakeToast(Resource.String.error_invalid_address);
                    // The finally block still hides the loading view after this early return.
                    return;
                }

                WebInterface wi = new WebInterface();

                string url = getProbeUrl(ipadd);
                HttpResponseMessage responseProbe = null;
                responseProbe = await wi.MakeGetRequest(url, 10, null);

                if (responseProbe != null && responseProbe.StatusCode == HttpStatusCode.OK)
                {
                    string responseContent;
                    string[] probedevinfo;

                    responseContent = await responseProbe.Content.ReadAsStringAsync();
                    probedevinfo = decodeXml(responseContent);

                    // Length 3 filters out the empty array decodeXml returns on any rejection.
                    if (probedevinfo != null && probedevinfo.Length == 3)
                    {
                        deviceInfo dev = new deviceInfo();


                        dev.LocalIpAddress = ipadd;
                        dev.MACAddress = probedevinfo[0];
                        dev.type = int.Parse(probedevinfo[1]);

                        if (((dev.type == (int)TypeDevices.TS01 || dev.type == (int)TypeDevices.BRARERIO) && type_device == 1) || (dev.type == (int)TypeDevices.AF927 && type_device == 2))
                        {
                            var addressBook = AddressBookManager.GetAddressBook();
                            if (addressBook.Any(x => x.MACAddress == dev.MACAddress))
                            {
                                deviceInfo di = addressBook.First(x => x.MACAddress == dev.MACAddress);
                                // The saved IP is refreshed and persisted, so later saved connects
                                // probe the new address.
                                if (di.LocalIpAddress != dev.LocalIpAddress)
                                {
                                    di.LocalIpAddress = dev.LocalIpAddress;
                                    AddressBookManager.SaveAddressBook(addressBook);
                                }

                                if (di.password != null)
                                {
                                    // A local login with a fresh, empty cookie container.
                                    doLogin(nav, di, false, new CookieContainer());
                                }
                                else
                                {
                                    var intent = new Intent(nav, typeof(LoginActivity));
                                    GlobalValues.deviceInfoCurrent = di;
                                    intent.PutExtra("remoteLogin", false);
                                    nav.StartActivity(intent);
                                }
                            }
                            else
                            {
                                // The new entry is not saved here; only its MAC, type and IP are
                                // filled before LoginActivity takes over.
                                deviceInfo di = new deviceInfo();
                                di.MACAddress = dev.MACAddress;
                                di.friendlyDesc = null;
                                di.password = null;
                                di.username = null;
                                di.type = dev.type;
                                di.LocalIpAddress = dev.LocalIpAddress;

                                var intent = new Intent(nav, typeof(LoginActivity));
                                GlobalValues.deviceInfoCurrent = di;
                                intent.PutExtra("remoteLogin", false);
                                nav.StartActivity(intent);
                            }
                        }
                        else
                        {
                            MakeToast(Resource.String.error_invalid_device);
                        }
                    }
                    else
                    {
                        MakeToast(Resource.String.error_invalid_device);
                    }
                }
                else
                {
                    MakeToast(Resource.String.error_invalid_device);
                }

            }
            catch
            {
                MakeToast(Resource.String.error_invalid_device);
            }
            finally
            {
                loadingView.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Opens the device's web view. AF927 devices skip the login POST and reuse the given
        /// container's cookies. Other types post user, Lingua and password to the login script and,
        /// on HTTP 200, pass on the cookies the request collected. On failure, the entry is saved
        /// with its password cleared, the user is told and LoginActivity opens unless it is already
        /// showing.
        /// </summary>
        public async static Task doLogin(Context nav, deviceInfo device, bool remote, CookieContainer container, bool only_logged = false)
        {
            // Remote uses remoteUrl, which under the new server is the host's /access address set
            // by getCookie.
            string ipToUse = remote ? device.remoteUrl : device.LocalIpAddress;

            if (device.type == (int)TypeDevices.AF927)
            {
                var cookies = "";

                var cookiesdict = new Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>>();

                int i = 0;
                foreach (Cookie cookie in container.GetAllCookies())
                {
                    // Builds a Cookie-header-style string, so a cookie systemId=abc adds
                    // systemId=abc; with a trailing space.
                    cookies += cookie.Name + "=" + cookie.Value + "; ";
                    var kv = new KeyValuePair<string, string>(cookie.Name, cookie.Value);
                    // Keys include a running index next to the domain, so several cookies for the
                    // same domain never clash; the dictionary travels through
                    // GlobalValues.cookiesdictCurrent rather than the intent.
                    cookiesdict.Add(new KeyValuePair<string, string>("domain" + i.ToString(), cookie.Domain), kv);
                    i++;
                }


                Intent intent;

                // reloadOnRotate chooses which web view activity class is started.
                if (GlobalValues.reloadOnRotate)
                {
                    intent = new Intent(nav, typeof(ReloadingWebViewActivity));
                }
                else
                {
                    intent = new Intent(nav, typeof(WebViewActivity));
                }

                intent.PutExtra("cookies", cookies);
                GlobalValues.cookiesdictCurrent = cookiesdict;
                intent.PutExtra("url", getHomeUrl(ipToUse, device.type));
                
                intent.PutExtra("lat", device.Latitude);
                intent.PutExtra("lon", device.Longitude);
                intent.PutExtra("map", device.type == (int)TypeDevices.IOT);
                intent.PutExtra("type", device.type);
                intent.PutExtra("mac", device.MACAddress);

                nav.StartActivity(intent);

                // Unless nav is a TabbedActivity, the calling screen is closed so Back does not
                // return to it; nav must then be an Activity or the cast throws.
                if (!(nav is TabbedActivity))
                {
                    ((Activity)nav).Finish();
                }

                return;
            }

            System.Collections.Generic.Dictionary<string, string> fields = new System.Collections.Generic.Dictionary<string, string>();
            // user is sent only when a username is stored; Lingua and password are always sent.
            if (device.username != null)
            {
                fields.Add("user", device.username);
            }
            fields.Add("Lingua", GlobalValues.selectedLanguage);
            fields.Add("password", device.password);

            WebInterface wi = new WebInterface(container);

            HttpResponseMessage responseLogin = await wi.MakePostRequest(getLoginUrl(ipToUse), fields);

            // A null response or any status other than 200 is treated as rejected credentials.
            if (responseLogin != null && responseLogin.StatusCode == HttpStatusCode.OK)
            {


                var cookies = "";

                var cookiesdict = new Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>>();

                int i = 0;
                // Cookies come from the WebInterface, which was built with the caller's container,
                // rather than from that container directly.
                foreach (Cookie cookie in wi.cookies.GetAllCookies())
                {
                    cookies += cookie.Name + "=" + cookie.Value + "; ";
                    var kv = new KeyValuePair<string, string>(cookie.Name, cookie.Value);
                    cookiesdict.Add(new KeyValuePair<string, string>("domain" + i.ToString(), cookie.Domain), kv);
                    i++;
                }

                Intent intent;

                if (GlobalValues.reloadOnRotate)
                {
                    intent = new Intent(nav, typeof(ReloadingWebViewActivity));
                }
                else
                {
                    intent = new Intent(nav, typeof(WebViewActivity));
                }

                intent.PutExtra("url", getHomeUrl(ipToUse, device.type));
                intent.PutExtra("cookies", cookies);
                GlobalValues.cookiesdictCurrent = cookiesdict;
                intent.PutExtra("lat", device.Latitude);
                intent.PutExtra("lon", device.Longitude);
                intent.PutExtra("map", device.type == (int)TypeDevices.IOT);
                intent.PutExtra("type", device.type);
                intent.PutExtra("mac", device.MACAddress);

                nav.StartActivity(intent);

                if (!(nav is TabbedActivity))
                {
                    ((Activity)nav).Finish();
                }

                return;
            }
            else
            {
                var addressBook = AddressBookManager.GetAddressBook();
                if (addressBook.Any(x => x.MACAddress == device.MACAddress))
                {
                    // The first entry with the same MAC is removed and the device appended, so it
                    // moves to the end of the address book.
                    addressBook.Remove(addressBook.First(x => x.MACAddress == device.MACAddress));
                }

                // Clearing the password makes later saved connects open LoginActivity instead of
                // retrying the same credentials.
                device.password = null;
                addressBook.Add(device);
                AddressBookManager.SaveAddressBook(addressBook);
                if (!only_logged)
                {
                    MakeToast(Resource.String.invalid_credentials);

                    // Avoids opening a second LoginActivity on top of one that called this method.
                    if (!(nav is LoginActivity))
                    {
                        var intent = new Intent(nav, typeof(LoginActivity));
                        GlobalValues.deviceInfoCurrent = device;
                        intent.PutExtra("remoteLogin", remote);

                        nav.StartActivity(intent);
                    }

                }

                return;
            }

        }

        public static bool isValidHost(string host)
        {
            bool result = false;
            result = Uri.TryCreate(host, UriKind.Absolute, out System.Uri uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            result |= Uri.TryCreate("http://" + host, UriKind.Absolute, out uriResult)
            && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            result |= System.Net.IPAddress.TryParse(host, out IPAddress ipv4);

            return result;
        }

        /// <summary>
        /// Opens an address in ReloadingWebViewActivity without probing, adding no script path. It
        /// passes all container cookies, a map flag, the IoT type, an empty MAC and the current
        /// embedded view path, plus the tokenQueryString cookie value as its own extra when
        /// present.
        /// </summary>
        public static async Task doConnectLocale(string ip_address, CookieContainer container, Android.Content.Context nav)
        {
            if (!isValidHost(ip_address))
            {
                // Error messages are posted through mainVC's UI thread, so mainVC must be set when
                // validation fails.
                GlobalValues.mainVC.RunOnUiThread(() =>
                {
                    if (ip_address.Length == 0)
                    {
                        MakeToast(Resource.String.error_invalid_empty_address);
                    }
                    else
                    {
                        MakeToast(Resource.String.error_invalid_address);
                    }
                });
                
                return;
            }

            var cookies = "";

            var cookiesdict = new Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>>();

            int i = 0;

            string token = null;
            foreach (Cookie cookie in container.GetAllCookies())
            {
                cookies += cookie.Name + "=" + cookie.Value + "; ";
                var kv = new KeyValuePair<string, string>(cookie.Name, cookie.Value);
                cookiesdict.Add(new KeyValuePair<string, string>("domain" + i.ToString(), cookie.Domain), kv);
                i++;

                // GetCookieContainerIOT stores its value under this name; if several cookies share
                // it, the last one read wins.
                if(cookie.Name == "tokenQueryString")
                {
                    token = cookie.Value;
                }
               
            }


            var intent = new Intent(nav, typeof(ReloadingWebViewActivity));

            intent.PutExtra("cookies", cookies);
            GlobalValues.cookiesdictCurrent = cookiesdict;
            intent.PutExtra("url", ip_address);
            intent.PutExtra("embeddedView", EmbeddedView.getCurrentPath());

            intent.PutExtra("map", true);
            intent.PutExtra("type", (int)TypeDevices.IOT);
            intent.PutExtra("mac", "");

            if(token != null)
            {
                intent.PutExtra("tokenQueryString", token);
            }

            nav.StartActivity(intent);
        }

        /// <summary>
        /// Shows a long-duration Snackbar on the content view of the current activity, given a
        /// string resource id; a current activity must exist or the lookup throws.
        /// </summary>
        public static void MakeToast(int message)
        {
            var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            var view = activity.FindViewById(Android.Resource.Id.Content);

            Google.Android.Material.Snackbar.Snackbar.Make(view, message, Google.Android.Material.Snackbar.Snackbar.LengthLong).Show();
        }

        /// <summary>
        /// Same as the resource-id overload but takes literal text.
        /// </summary>
        public static void MakeToast(string message)
        {
            var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            var view = activity.FindViewById(Android.Resource.Id.Content);

            Google.Android.Material.Snackbar.Snackbar.Make(view, message, Google.Android.Material.Snackbar.Snackbar.LengthLong).Show();
        }
    }
}
