/*
 * Builds the main settings screen by reading app-wide options from GlobalValues, theme state from
 * APPTheme and language names from LanguageHelper into switches and labels, then wiring each
 * control to its handler. Switch handlers write the matching GlobalValues flag and call
 * saveOptions immediately, and list rows open KeyValueSelectActivity with an integer "type" extra.
 * The IOT and domotica rows swap a sub-fragment into the contenitore container, and the help links
 * open pages on GlobalValues.connectionHost. Theme labels are kept in fields so ReloadsValue can
 * refresh them from both OnCreateView and OnResume, and it must only run once OnCreateView has
 * assigned them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using LantaTec.ServiceClasses;
using Android.Content;
using Android.Util;
using AndroidX.AppCompat.Widget;
using Android.Net;
using Android.Content.PM;

namespace LantaTec
{
    public class SettingsFragment : Fragment
    {
        /// <summary>
        /// Only the theme labels are fields, because ReloadsValue changes their text and color
        /// after the view is built; every other control is used only inside OnCreateView.
        /// </summary>
        TextView curTheme;
        TextView curThemeAmbient;
        TextView curThemePortrait;
        TextView themeAmbientCaption;
        TextView themePortraitCaption;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();
            // Unlike the domotica options screen, which passes true, this screen calls
            // ShowBack(false).
            GlobalValues.mainVC.ShowBack(false);
            GlobalValues.mainVC.ShowNuovoImpianto();
            // Refreshes the theme labels each time the fragment comes back to the front, such as
            // after KeyValueSelectActivity closes.
            ReloadsValue();
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.settings_layout, container, false);

            AndroidX.AppCompat.Widget.SwitchCompat rotation = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_rotation);
            AndroidX.AppCompat.Widget.SwitchCompat geoloc = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_geoloc);
            AndroidX.AppCompat.Widget.SwitchCompat notif = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_notif);
            AndroidX.AppCompat.Widget.SwitchCompat newConnection = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_newConnection);
            AndroidX.AppCompat.Widget.SwitchCompat mBarAntifurto = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_antifurto);
            AndroidX.AppCompat.Widget.SwitchCompat mBarDomotico = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_domotica);
            AndroidX.AppCompat.Widget.SwitchCompat mBarIOT = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_iot);


            TextView appVersion = view.FindViewById<TextView>(Resource.Id.appVersion);
            TextView geoNotificationCaption = view.FindViewById<TextView>(Resource.Id.geoNotificationCaption);
            TextView themeSelect = view.FindViewById<TextView>(Resource.Id.themeSelect);
            themeAmbientCaption = view.FindViewById<TextView>(Resource.Id.themeAmbientCaption);
            themePortraitCaption = view.FindViewById<TextView>(Resource.Id.themePortraitCaption);
            TextView languageSelect = view.FindViewById<TextView>(Resource.Id.languageSelect);
            curTheme = view.FindViewById<TextView>(Resource.Id.curTheme);
            curThemeAmbient = view.FindViewById<TextView>(Resource.Id.curThemeAmbient);
            curThemePortrait = view.FindViewById<TextView>(Resource.Id.curThemePortrait);
            TextView permission = view.FindViewById<TextView>(Resource.Id.permisison);
            TextView sendfeedback = view.FindViewById<TextView>(Resource.Id.sendfeedback);
            TextView contactshelp = view.FindViewById<TextView>(Resource.Id.contactshelp);
            TextView privacypolicy = view.FindViewById<TextView>(Resource.Id.privacypolicy);

            RelativeLayout selectThemeLight = view.FindViewById<RelativeLayout>(Resource.Id.rl_selectThemeLight);
            RelativeLayout viewlogs = view.FindViewById<RelativeLayout>(Resource.Id.rl_viewLogs);
            RelativeLayout devconsole = view.FindViewById<RelativeLayout>(Resource.Id.rl_devConsole);
            RelativeLayout selectThemeDark = view.FindViewById<RelativeLayout>(Resource.Id.rl_selectThemeDark);
            RelativeLayout selectThemePortrait = view.FindViewById<RelativeLayout>(Resource.Id.rl_selectThemePortrait);
            RelativeLayout selectPortraitStyle = view.FindViewById<RelativeLayout>(Resource.Id.rl_selectPortraitStyle);
            RelativeLayout iotStyle = view.FindViewById<RelativeLayout>(Resource.Id.rl_IOTStyle);
            RelativeLayout domoticaStyle = view.FindViewById<RelativeLayout>(Resource.Id.rl_DomoticaStyle);

            // Both debug-only rows share one visibility; Gone removes them from the layout
            // entirely when debugMode is false, instead of leaving empty space.
            viewlogs.Visibility = devconsole.Visibility = GlobalValues.debugMode ? ViewStates.Visible : ViewStates.Gone;


            // Shows the app version and the embedded view version joined by " - ".
            appVersion.Text = GlobalValues.version + " - " + EmbeddedView.getEmbedVersion();

            // First throws InvalidOperationException if GlobalValues.selectedLanguage is not a key
            // of supportedLanguages.
            languageSelect.Text = LanguageHelper.supportedLanguages.First(x => x.Key == GlobalValues.selectedLanguage).Value;
            // themeNames is keyed by the theme number as text, so a current theme of 3 looks up
            // the key "3"; a missing key throws KeyNotFoundException.
            curTheme.Text = APPTheme.themeNames[APPTheme.Current().ToString() ?? ""];

            ReloadsValue();



            // The text starts as "OK" and becomes "KO" if any one of the permissions checked below
            // is not granted. The result is computed once per view creation, not on resume.
            permission.Text = "OK";

            // The set of checked permissions depends on the API level. From 33 up, notification
            // posting and the image and video media permissions are checked; below 33, the
            // external storage read and write permissions are checked. Both branches check coarse
            // and fine location.
            if ((int)Build.VERSION.SdkInt >= 33)
            {
                if ( 
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.AccessCoarseLocation) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.AccessFineLocation) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.PostNotifications) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadMediaVideo) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadMediaImages) != Permission.Granted )
                {
                    permission.Text = "KO";
                }
            }
            else
            {
                if (ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.AccessCoarseLocation) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.AccessFineLocation) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.WriteExternalStorage) != Permission.Granted ||
                    ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadExternalStorage) != Permission.Granted )
                {
                    permission.Text = "KO";
                }
            }






            // Initial switch states are assigned before any CheckedChange handler is attached, so
            // populating the screen does not call saveOptions. The rotation switch reflects and
            // writes GlobalValues.showadvancedoption.
            rotation.Checked = GlobalValues.showadvancedoption;
            mBarAntifurto.Checked = GlobalValues.mBarAntifurto;
            mBarDomotico.Checked = GlobalValues.mBarDomotico;
            mBarIOT.Checked = GlobalValues.mBarIOT;
            // The geolocation switch is always shown off and disabled here, whatever
            // GlobalValues.enableGeoLoc holds.
            geoloc.Checked = false;
            geoloc.Enabled = false;
            notif.Checked = GlobalValues.enableNotifications;
            newConnection.Checked = GlobalValues.useNewServer;


            geoNotificationCaption.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 0);
                Activity.StartActivity(intent);
            };

            themeSelect.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 2);
                Activity.StartActivity(intent);
            };

            languageSelect.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 0);
                Activity.StartActivity(intent);
            };

            selectThemeDark.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 2);
                Activity.StartActivity(intent);
            };

            // When the current theme is 3 the portrait rows ignore taps, matching ReloadsValue,
            // which shows them grayed with "-" for that theme.
            selectThemePortrait.Click += delegate
            {
                if (APPTheme.Current() == 3)
                {
                    return;
                }
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 3);
                Activity.StartActivity(intent);
            };

            selectPortraitStyle.Click += delegate
            {
                if (APPTheme.Current() == 3)
                {
                    return;
                }
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 4);
                Activity.StartActivity(intent);
            };


            rotation.CheckedChange += delegate
            {
                GlobalValues.showadvancedoption = rotation.Checked;
                GlobalValues.saveOptions();
            };
            mBarAntifurto.CheckedChange += delegate
            {
                GlobalValues.mBarAntifurto = mBarAntifurto.Checked;
                GlobalValues.saveOptions();
            };
            mBarDomotico.CheckedChange += delegate
            {
                GlobalValues.mBarDomotico = mBarDomotico.Checked;
                GlobalValues.saveOptions();
            };
            mBarIOT.CheckedChange += delegate
            {
                GlobalValues.mBarIOT = mBarIOT.Checked;
                GlobalValues.saveOptions();
            };
            viewlogs.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(LogViewerActivity));
                Activity.StartActivity(intent);

            };

            // Replaces whatever is in the contenitore container with a new options fragment and
            // adds the transaction to the back stack, so pressing back returns to this screen. Its
            // view is then recreated, so OnCreateView and OnResume run again.
            iotStyle.Click += delegate
            {
                FragmentTransaction transaction = FragmentManager.BeginTransaction();
                SettingsIOTOptionsFragment optionFragment = new SettingsIOTOptionsFragment();
                transaction.Replace(Resource.Id.contenitore, optionFragment);
                transaction.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade);
                transaction.AddToBackStack(null);
                transaction.Commit();
            };

            domoticaStyle.Click += delegate
            {
                FragmentTransaction transaction = FragmentManager.BeginTransaction();
                SettingsDomoticaOptionsFragment optionFragment = new SettingsDomoticaOptionsFragment();
                transaction.Replace(Resource.Id.contenitore, optionFragment);
                transaction.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade);
                transaction.AddToBackStack(null);
                transaction.Commit();
            };

            selectThemeLight.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 0);
                Activity.StartActivity(intent);
            };
            // Like the other switches, the change is stored in GlobalValues and saved immediately.
            newConnection.CheckedChange += delegate
            {
                GlobalValues.useNewServer = newConnection.Checked;
                GlobalValues.saveOptions();
            };
            // After saving, turning notifications off calls removeToken and turning them on calls
            // sendToken, so the token state follows each toggle.
            notif.CheckedChange += delegate
            {
                GlobalValues.enableNotifications = notif.Checked;
                GlobalValues.saveOptions();

                if (!notif.Checked)
                    GlobalValues.removeToken();
                else
                    GlobalValues.sendToken();
            };
            geoloc.CheckedChange += delegate
            {
                GlobalValues.enableGeoLoc = geoloc.Checked;
                GlobalValues.saveOptions();
                if (geoloc.Checked)
                {
                    List<deviceInfo> addressBook = AddressBookManager.GetAddressBook();
                }
            };
            sendfeedback.Click += delegate
            {
                // Each link is built from https, GlobalValues.connectionHost and a fixed path,
                // then opened with the VIEW action, which leaves the choice of handling app to the
                // system.
                Intent intent = new Intent("android.intent.action.VIEW", Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/faq.php"));
                Activity.StartActivity(intent);

            };
            contactshelp.Click += delegate
            {
                Intent intent = new Intent("android.intent.action.VIEW", Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/contacts.php"));
                Activity.StartActivity(intent);
            };
            privacypolicy.Click += delegate
            {
                Intent intent = new Intent("android.intent.action.VIEW", Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/privacy-policy.php"));
                Activity.StartActivity(intent);
            };

            return view;
        }

        /// <summary>
        /// Rewrites the theme labels from APPTheme. Theme 3 gets "-" for ambient and portrait, with
        /// all four labels in gray. Any other theme shows the localized ambient and portrait names,
        /// colored from the theme's editTextHintColor attribute. It reads the fields set in
        /// OnCreateView and uses Activity, so it needs the fragment attached and its view built.
        /// </summary>
        public void ReloadsValue()
        {
            curTheme.Text = APPTheme.themeNames[APPTheme.Current().ToString() ?? ""];

            if (APPTheme.Current() == 3)
            {
                curThemeAmbient.Text = "-";
                curThemePortrait.Text = "-";
                themeAmbientCaption.SetTextColor(Android.Graphics.Color.Gray);
                themePortraitCaption.SetTextColor(Android.Graphics.Color.Gray);
                curThemeAmbient.SetTextColor(Android.Graphics.Color.Gray);
                curThemePortrait.SetTextColor(Android.Graphics.Color.Gray);
            }
            else
            {
                // typedValue.String must hold color text such as "#RRGGBB" that Color.ParseColor
                // accepts; other formats make ParseColor throw.
                TypedValue typedValue = APPTheme.GetProperty(Activity, Resource.Attribute.editTextHintColor);
                // CurrentAmbient and CurrentPortrait index into themeAmbient and themePortrait,
                // whose entries are string resource ids resolved here with this fragment's
                // Resources.
                curThemeAmbient.Text = Resources.GetString(APPTheme.themeAmbient[APPTheme.CurrentAmbient()]);
                curThemePortrait.Text = Resources.GetString(APPTheme.themePortrait[APPTheme.CurrentPortrait()]);
                themeAmbientCaption.SetTextColor(Android.Graphics.Color.ParseColor(typedValue.String.ToString()));
                themePortraitCaption.SetTextColor(Android.Graphics.Color.ParseColor(typedValue.String.ToString()));
                curThemeAmbient.SetTextColor(Android.Graphics.Color.ParseColor(typedValue.String.ToString()));
                curThemePortrait.SetTextColor(Android.Graphics.Color.ParseColor(typedValue.String.ToString()));
            }
        }
    }
}
