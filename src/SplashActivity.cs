/*
 * Launch screen that prepares global state and then opens TabbedActivity. OnCreate checks Play
 * Services to set whether push can be received, loads options, settles the language, and restores
 * the login state from stored auth info, starting notification and token work in the background
 * when logged in. After a one-second delay on a separate task it starts TabbedActivity, and
 * NoHistory keeps the splash out of the back stack. writeLog keeps the same newest-first log that
 * LogViewerActivity shows.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using LantaTec.ServiceClasses;
using System.Threading;
using Android.Gms.Common;

namespace LantaTec
{
	[Activity(Label = "SolbeLio"
		, Theme = "@style/LantaTecTheme.NoActionBar"
		, NoHistory = true, Exported = true
		, MainLauncher = true
		, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class SplashActivity : Activity
	{
        /// <summary>
        /// Serialises the read-modify-write of the stored log within this activity.
        /// </summary>
        private SemaphoreSlim logSem = new SemaphoreSlim(1, 1);
		protected override void OnCreate(Bundle savedInstanceState)
		{
            APPTheme.Load(this);
            base.OnCreate(savedInstanceState);
			// Create your application here
			SetContentView(Resource.Layout.activity_splash);
            IsPlayServicesAvailable();
            GlobalValues.loadOptions();
            string langCode = Java.Util.Locale.Default.Language;
            if (string.IsNullOrEmpty(GlobalValues.selectedLanguage))
            {
                //imposta la lingua di sistema
                if (LanguageHelper.supportedLanguages.Any(x => x.Key == langCode))
                {
                    GlobalValues.selectedLanguage = langCode;
                }
                else
                {
                    GlobalValues.selectedLanguage = LanguageHelper.defaultLanguageCode;
                }
            }
            // Applied whenever the chosen language differs from the system language.
            if (GlobalValues.selectedLanguage != langCode)
            {
                LanguageHelper.changeLanguage(GlobalValues.selectedLanguage, this);
            }
            authInfo authInf = AddressBookManager.GetAuthInfo();
            if (authInf != null && authInf.username != null)
            {
                GlobalValues.username = authInf.username;
                GlobalValues.unpwdHash = authInf.hash;
                GlobalValues.loggedIn = true;
                // Notifications and the token are sent without waiting, so startup is not held up.
                Task.Run(() => { GlobalValues.getNotifications(); }).ConfigureAwait(false);
            }
            else
            {
                GlobalValues.username = null;
                GlobalValues.unpwdHash = null;
                GlobalValues.loggedIn = false;
            }
            if (GlobalValues.loggedIn == true)
            {
                if (GlobalValues.enableNotifications == true)
                {
                    Task.Run(() => { GlobalValues.sendToken(); }).ConfigureAwait(false);
                }

                List<deviceInfo> addressBook = AddressBookManager.GetAddressBook();
            }
            Task startupWork = new Task(() => { SimulateStartup(); });
            startupWork.Start();

        }

        /// <summary>
        /// Starts TabbedActivity from the application context after a one-second pause.
        /// </summary>
        async void SimulateStartup()
		{
			await Task.Delay(1000);
			StartActivity(new Intent(Android.App.Application.Context, typeof(LantaTec.TabbedActivity)));
		}

		//override to avoid back to search page
		public override void OnBackPressed()
		{
		}

        /// <summary>
        /// Returns whether Play Services are usable and records the result in
        /// GlobalValues.canReceivePush; both failure kinds turn push off and differ only in the
        /// logged text.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    GlobalValues.canReceivePush = false;
                    writeLog("Error enabling FCM push: " + GoogleApiAvailability.Instance.GetErrorString(resultCode));
                }
                else
                {
                    GlobalValues.canReceivePush = false;
                    writeLog("This device does not support Push notifications.");
                }
                return false;
            }
            else
            {
                GlobalValues.canReceivePush = true;
                writeLog("Google Play Services is available.");
                return true;
            }
        }

        public void writeLog(string logMsg)
        {
            DateTime now = DateTime.Now;
            logSem.Wait();
            try
            {
                List<string> logLines = AddressBookManager.GetGeoFencingLog();
                // At exactly 100 entries the oldest is dropped before the new one goes on top,
                // e.g. 100 become 99 and then 100 again.
                if (logLines.Count == 100)
                {
                    logLines.RemoveAt(99);
                }
                logLines.Insert(0, now.ToString("dd/MM/yyyy HH:mm:ss") + "-" + logMsg);
                AddressBookManager.SaveGeoFencingLog(logLines);
            }
            catch
            {
                System.Console.WriteLine("Error inserting log line");
            }
            finally
            {
                logSem.Release();
            }
        }
    }
}
