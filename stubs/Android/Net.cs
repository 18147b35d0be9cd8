// Stands in for Android.Net (connectivity, Wi-Fi scan, Uri), Android.Locations, Android.Provider and Android.Preferences.
using Android.Content;
using Android.App;

namespace Android.Net
{
    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    public class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo() { }
        public virtual ConnectivityType Type => Wifi.WifiManager.enabled ? ConnectivityType.Wifi : ConnectivityType.Mobile;
        /// <summary>
        /// Always true, whereas Android reports whether the network is actually connected.
        /// </summary>
        public virtual bool IsConnected => true;
    }

    // The phone is on Wi-Fi unless the run turns it off (WifiManager.enabled); then it is on mobile data if the run says so.
    public class ConnectivityManager : Java.Lang.Object
    {
        public static bool mobileData;
        internal ConnectivityManager() { }
        public virtual NetworkInfo ActiveNetworkInfo => Wifi.WifiManager.enabled || mobileData ? new NetworkInfo() : null;
    }

    public abstract class Uri : Java.Lang.Object
    {
        public static Uri Parse(string uriString) => new StringUri(uriString);
        sealed class StringUri : Uri { internal StringUri(string s) { value = s; } }
    }
}

namespace Android.Net.Wifi
{
    // Scan results are the SSIDs the run gives.
    public class WifiManager : Java.Lang.Object
    {
        internal static bool enabled = true;
        internal static readonly List<string> ssids = new();
        List<ScanResult> results = new();
        internal WifiManager() { }
        public virtual bool StartScan()
        {
            // ScanResults change at once here, while on Android the results arrive later, after
            // the scan finishes and a broadcast is sent.
            lock (ssids) results = enabled ? ssids.Select(s => new ScanResult { Ssid = s }).ToList() : new();
            Android.Util.Log.Debug("WifiManager", "scan: " + string.Join(",", results.Select(r => r.Ssid)));
            return enabled;
        }
        public virtual IList<ScanResult> ScanResults => results;
    }

    public class ScanResult : Java.Lang.Object { public string Ssid { get; set; } }
}

namespace Android.Locations
{
    public class Criteria : Java.Lang.Object { public Criteria() { } }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }
        public string Provider { get; }
        public virtual double Latitude { get; set; }
        public virtual double Longitude { get; set; }
    }

    // No position fix is known unless the run gives one.
    public class LocationManager : Java.Lang.Object
    {
        internal static Location last;
        internal LocationManager() { }
        /// <summary>
        /// Always gps, ignoring the criteria and whether the provider is enabled, unlike Android,
        /// which picks among the device's providers.
        /// </summary>
        public virtual string GetBestProvider(Criteria criteria, bool enabledOnly) => "gps";
        public virtual Location GetLastKnownLocation(string provider) => last;
    }
}

namespace Android.Provider
{
    public sealed class Settings : Java.Lang.Object
    {
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";
        public sealed class Secure : Java.Lang.Object
        {
            public const string LocationProvidersAllowed = "location_providers_allowed";
            /// <summary>
            /// A fixed answer that ignores the resolver, whereas Android reads the device's
            /// setting.
            /// </summary>
            public static string GetString(ContentResolver resolver, string name) => name == LocationProvidersAllowed ? "gps,network" : null;
        }
    }
    public sealed class MediaStore : Java.Lang.Object { public sealed class Audio : Java.Lang.Object { } }
    public sealed class SyncStateContract : Java.Lang.Object { }
}

namespace Android.Preferences
{
    public abstract class PreferenceActivity : Activity { }

    public class PreferenceManager : Java.Lang.Object
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);
    }
}

namespace Android.Telephony
{
    public class CarrierConfigManager : Java.Lang.Object { }
}

namespace Android.Icu.Text
{
    public class CaseMap : Java.Lang.Object { }
    public sealed class ListFormatter : Java.Lang.Object { }
}
