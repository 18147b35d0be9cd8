// Stands in for the Android side of Microsoft.Maui.Essentials (Browser, Connectivity), Plugin.CurrentActivity and
// Xamarin.Android.Net's AndroidClientHandler.
using Android.App;
using Android.Views;

namespace Microsoft.Maui.ApplicationModel
{
    public enum BrowserLaunchMode { SystemPreferred = 0, External = 1 }

    // The page goes to the phone's browser, which the screen shows as "browser: URL".
    public static class Browser
    {
        /// <summary>
        /// The launch mode is ignored and the task completes with true at once; nothing is
        /// launched.
        /// </summary>
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            lock (Overlays.Browsed) Overlays.Browsed.Add(uri.ToString());
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Maui.Networking
{
    public enum ConnectionProfile { Unknown = 0, Bluetooth = 1, Cellular = 2, Ethernet = 3, WiFi = 4 }

    public static class Connectivity
    {
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => Android.Net.Wifi.WifiManager.enabled ? new[] { ConnectionProfile.WiFi }
            : Android.Net.ConnectivityManager.mobileData ? new[] { ConnectionProfile.Cellular } : Array.Empty<ConnectionProfile>();
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity { Activity Activity { get; set; } }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new Impl();
        sealed class Impl : ICurrentActivity { public Activity Activity { get; set; } }
    }
}

namespace Xamarin.Android.Net
{
    public class AndroidClientHandler : System.Net.Http.HttpClientHandler
    {
        public AndroidClientHandler() { }
    }
}
