/*
 * Switches the app's display language and reports network reachability. changeLanguage sets the
 * default display locale and updates the resources of the given context. ReachabilityHelper takes
 * one snapshot of the active network when it is constructed.
 */
using Android.Content;
using Android.Net;
using System;
using System.Collections.Generic;

using Android.App;

namespace LantaTec
{
    public static class LanguageHelper
    {
        /// <summary>
        /// Keys are the codes passed to changeLanguage, and values are the names shown to the user.
        /// </summary>
        public static Dictionary<string, string> supportedLanguages = new Dictionary<string, string>() { { "en", "English" }, { "it", "Italiano" } };
        public static string defaultLanguageCode = "en";

        public static void changeLanguage(string lang, Context cont)
        {
            Java.Util.Locale locale = new Java.Util.Locale(lang);
            Java.Util.Locale.SetDefault(Java.Util.Locale.Category.Display, locale);
            Android.Content.Res.Configuration config = new Android.Content.Res.Configuration();
            config.Locale = locale;
         
            // BaseContext of this wrapper is cont itself, so cont's resources receive the new
            // configuration.
            ContextWrapper context = new ContextWrapper(cont);
            context.BaseContext.Resources.UpdateConfiguration(config, Android.App.Application.Context.Resources.DisplayMetrics);
        }

    }
    /// <summary>
    /// Reads ActiveNetworkInfo only in the constructor, so isOnline and isWifi describe that moment
    /// until a new instance is created.
    /// </summary>
    public class ReachabilityHelper
    {
        private NetworkInfo info;
        private ConnectivityManager connectivityManager;
        public ReachabilityHelper()
        {
            connectivityManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
            info = connectivityManager.ActiveNetworkInfo;
        }

        public bool isOnline
        {
            get
            {
                // No active network means offline and not on Wi-Fi.
                if (info == null) return false;
                return info.IsConnected;
            }

        }

        public bool isWifi
        {
            get
            {
                if (info == null) return false;
                return info.Type == ConnectivityType.Wifi;
            }
        }

    }
}
