/*
 * Lists the distinct, non-empty SSIDs from the phone's Wi-Fi scan results in a static list shared
 * by all instances.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Net.Wifi;

namespace NetworkLocation.Utility
{
    /// <summary>
    /// Scans the Wi-Fi networks in range; the wizards offer the SSIDs found.
    /// </summary>
    public class Wifi
    {
        public static List<string> WiFiNetworks { get; set; }

        private readonly Context context;

        public Wifi(Context context)
        {
            this.context = context;
        }

        public void GetWifiNetworks()
        {
            WifiManager wifiManager = (WifiManager)context.GetSystemService(Context.WifiService);
            wifiManager.StartScan();
            // StartScan only requests a scan, so ScanResults may still hold the previous scan's
            // networks; the empty SSIDs of hidden networks are dropped.
            WiFiNetworks = wifiManager.ScanResults.Select(r => r.Ssid).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        }
    }
}
