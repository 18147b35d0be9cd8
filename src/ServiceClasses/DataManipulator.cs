/*
 * Keeps the app's look in the default shared preferences and turns it into themes, image names and
 * URL query strings. The int theme key selects one of four styles (0 light, 1 teal, 2 dark, 3
 * classic or legacy). Ambient and portrait are stored as strings whose values match the keys of
 * themeAmbient and themePortrait. GetProperty and ImageThemed read attributes from whatever theme
 * the activity has, which Load sets from the stored value. urlTheme combines the stored values
 * with GlobalValues options, and Utilities checks whether a named service is running.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.OS;

namespace LantaTec.ServiceClasses
{
    public static class APPTheme
    {
        public enum Style
        {
            Light,
            Teal,
            Dark,
			Legacy
        }

        /// <summary>
        /// Themes compared with Current(); iot follows the four stored ones and is never stored
        /// by this app.
        /// </summary>
        public enum ThemeColor
        {
            light,
            teal,
            dark,
            legacy,
            iot
        }

        public static void Set(int style)
        {
            var context = Application.Context;
            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            var editor = prefs.Edit();
            // Commit writes synchronously, so Current returns the new value right away; values
            // outside 0 to 3 are stored as given.
            editor.PutInt("theme", style);
            editor.Commit();
        }

        public static int Current()
        {
            var context = Application.Context;
            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            // Returns 0 (light) when nothing has been stored.
            return prefs.GetInt("theme", 0);
        }

        public static string CurrentAmbient()
        {
            var context = Application.Context;
            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            // Defaults to images, a key of themeAmbient.
            return prefs.GetString("ThemeAmbient", "images");
        }
		
		public static void SetAmbient(string style)
		{
			var context = Application.Context;
			var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
			var editor = prefs.Edit();
			editor.PutString("ThemeAmbient", style);
			editor.Commit();
		}

        public static string CurrentPortrait()
        {
            var context = Application.Context;
            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
            // Defaults to empty, a key of themePortrait.
            return prefs.GetString("ThemePortrait", "empty");
        }
		
		public static void SetPortrait(string style)
		{
			var context = Application.Context;
			var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
			var editor = prefs.Edit();
			editor.PutString("ThemePortrait", style);
			editor.Commit();
		}

        public static void Load(Android.App.Activity activity)
        {
            switch (APPTheme.Current())
            {
                case 0: // LIGHT
                    activity.SetTheme(Resource.Style.LightAppTheme);
                    break;
                case 1: // TEAL
                    activity.SetTheme(Resource.Style.TealAppTheme);
                    break;
                case 2: // DARK
                    activity.SetTheme(Resource.Style.DarkAppTheme);
                    break;
				case 3: // CLASSIC
                    activity.SetTheme(Resource.Style.ClassicAppTheme);
					break;
				// Any other stored value leaves the activity's current theme unchanged.
				default:
                    break;
            }
        }

		public static Android.Util.TypedValue GetProperty(Android.App.Activity activity, int attributeId)
		{
            Android.Util.TypedValue outValue = new Android.Util.TypedValue();
            // Resolves the attribute, following references, against the activity's current theme.
            // The bool result is ignored, so an undefined attribute yields an unfilled TypedValue.
            activity.Theme.ResolveAttribute(attributeId, outValue, true);

			return outValue;
        }

		public static string ImageThemed(string img)
		{
			var mode = GetProperty(GlobalValues.mainVC, Resource.Attribute.modeori);

            // Joins the name and the theme's modeori string with an underscore: logo becomes logo_
            // followed by that string.
            return img + "_" + mode.String;
        }

        public static string urlTheme()
        {
            string theme = "";

            // With theme 1 the result starts with GUI=akomi&THEME=teal&THERMOSTATSTYLE=. A stored
            // value outside 0 to 3 adds no GUI part, so the string begins with &THERMOSTATSTYLE=.
            int current = APPTheme.Current();
            if (current == 0)
            {
                theme += "GUI=akomi&THEME=light";
            }
            else if (current == 1)
            {
                theme += "GUI=akomi&THEME=teal";
            }
            else if (current == 2)
            {
                theme += "GUI=akomi&THEME=dark";
            }
            else if (current == 3)
            {
				theme += "GUI=legacy";
			}
			theme += "&THERMOSTATSTYLE=" + GlobalValues.optDom_THERMOSTATSTYLE;
			// DEVICEGROUP, SHADOWS, SHOWIOT and HOTELMODE send the GetHashCode of their option
			// values rather than the values themselves.
			theme += "&DEVICEGROUP=" + GlobalValues.optDom_DEVICEGROUP.GetHashCode();
			theme += "&DEVICESIZE=" + GlobalValues.optDom_DEVICESIZE;
			theme += "&CLICKTYPE=" + GlobalValues.optDom_CLICKTYPE;
			theme += "&SHADOWS=" + GlobalValues.optDom_SHADOWS.GetHashCode();
			theme += "&SHOWIOT=" + GlobalValues.optDom_SHOWIOT.GetHashCode();
			theme += "&HOTELMODE=" + GlobalValues.optDom_HOTELMODE.GetHashCode();
			theme += "&STYLE=" + CurrentAmbient() + "&PORTRAITVIEW=" + CurrentPortrait() ;
      
            return theme;
        }

		/// <summary>
		/// Keys are the stored theme numbers written as strings.
		/// </summary>
		public static Dictionary<string,string> themeNames = new Dictionary<string, string>()
		{
			{"0" , "Light"},
			{"1" , "Teal"},
            {"2" , "Dark"},
			{"3" , "Classic"},
        };

		public static Dictionary<string,int> themeAmbient = new Dictionary<string, int>()
		{
			{"images" , Resource.String.theme_character},
			{"minimal" , Resource.String.theme_minimal},
        };

		public static Dictionary<string,int> themePortrait = new Dictionary<string, int>()
		{
			{"empty" , Resource.String.theme_portrait_empty},
			{"single" , Resource.String.theme_portrait_single},
			{"double" , Resource.String.theme_portrait_double},
        };

		public static int getTypeByTheme(int type)
		{
			// Outside theme 3, type 0 is promoted to 1: type 0 under theme 2 returns 1, while
			// under theme 3 it stays 0. Other types pass through unchanged.
			if(APPTheme.Current() != 3) {
				if (type == 0)
				{
					type = 1;
				}
			}
            return type;
		}
    }
    public static class Utilities
    {
        public static bool IsServiceRunning(string serviceClass)
        {
            //Retrieve instance of ActivityManager class
            var manager = (Android.App.ActivityManager)Android.App.Application.Context.GetSystemService(Android.App.Application.ActivityService);

            //Retrieve the currently running services
            foreach (var service in manager.GetRunningServices(int.MaxValue))
                if (serviceClass == service.Service.ClassName)
                    return true;

            return false;
        }
    }
}
