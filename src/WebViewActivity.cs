/*
 * Hosts a WebView that shows a remote URL with token and theme parameters, or a local embedded
 * page with options built from global settings. OnCreate reads intent extras and sets up the
 * page-load client, cookies, file chooser and drawer menu. Pages are loaded in OnResume: on first
 * start, or on every resume when discardWebview is set, which OnPause pairs with a blank page.
 * When the activity is recreated with saved state, the WebView is restored instead of reloaded.
 * Page scripts can reach the activity as BridgeToJavaScript through showToast, closeWebView and
 * hideBar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using LantaTec.ServiceClasses;
using Google.Android.Material.Navigation;
using AndroidX.DrawerLayout.Widget;
using Java.Util;
using Android.Net;
using Java.Interop;
using LantaTec.FileUpload;
using Android.Content;
using AndroidX.Core.App;
using Uri = Android.Net.Uri;
using Android.Content.PM;
using Android;

namespace LantaTec
{
	[Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, Label = "WebViewActivity", Exported = false)]
	public class WebViewActivity : Activity
	{
		WebView webView;
		string url;
		TextView txtbar;
		Button esci;
		LinearLayout loader;
		bool firstLoad = true;
		string embeddedView;
		Bundle localSavedInstanceState;
		static readonly int FILE_CHOOSER_RESULT_CODE = 1;
		bool first_start = true;
		static readonly int REQUEST_WRITE_EXTERNAL_STORAGE = 2;
		LinearLayout bottomBar;
		View shadow;
		IValueCallback _mUploadMessage;
		int dev_type;
		string dev_MAC = "";
		protected override void OnPause()
		{
			base.OnPause();
			// With discardWebview the page is blanked here, and OnResume loads it anew.
			if (GlobalValues.discardWebview) webView.LoadUrl(@"about:blank");
		}
		protected override void OnResume()
		{
			base.OnResume();
			// A recreated instance starts with first_start true again, but a non-null saved state
			// skips the load so the restored page is kept.
			if (first_start || GlobalValues.discardWebview)
			{
				if (localSavedInstanceState == null)
				{
					if (embeddedView == null)
					{
						string final_url = getURL(true);
						// The separator depends on whether a query already exists, e.g. "h/p" with
						// token T becomes "h/p?tokenQueryString=T&" plus the theme.
						final_url = (final_url + (final_url.Contains("?") ? "&" : "?")) + APPTheme.urlTheme();
						webView.LoadUrl(final_url);
					}
					else
					{
						string order = "";
						// Group modes other than 1 and 2 add no ordering parameters.
						if (GlobalValues.groupMode == 1)
						{
							order = "&device_order=dominaplus_family&device_divider=1";
						}
						else if (GlobalValues.groupMode == 2)
						{
							order = "&device_order=rooms&device_divider=1";
						}

						webView.SetWebViewClient(new WebViewClient());
						// The local page gets the URL (plus token) as its query, followed by
						// expert mode, language, ordering and theme parameters.
						webView.LoadUrl(@"file://" + embeddedView + "?" + this.getURL(false) + "&expert_gui=" + (GlobalValues.expertMode ? "1" : "0") + "&lang=" + GlobalValues.selectedLanguage + order + "&" + APPTheme.urlTheme());
					}
				}
			}

			first_start = false;
		}
		protected override void OnCreate(Bundle savedInstanceState)
		{
			APPTheme.Load(this);
			base.OnCreate(savedInstanceState);
			// Kept so OnResume can tell a fresh start from a recreation that carries saved WebView
			// state; reloadOnRotate saves none, and with discardWebview every resume loads anew.
			localSavedInstanceState = GlobalValues.reloadOnRotate || GlobalValues.discardWebview ? null : savedInstanceState;
			SetContentView(Resource.Layout.activity_webview);
			// Keeps the screen on while this activity is in front.
			Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
			url = this.Intent.GetStringExtra("url");

			embeddedView = this.Intent.GetStringExtra("embeddedView");
			float lat = this.Intent.GetFloatExtra("lat", 0);
			float lon = this.Intent.GetFloatExtra("lon", 0);
			bool map = this.Intent.GetBooleanExtra("map", false);
			webView = FindViewById<WebView>(Resource.Id.webView1);
			this.esci = FindViewById<Button>(Resource.Id.exitbtn);
			this.txtbar = FindViewById<TextView>(Resource.Id.txtbar);
			this.txtbar.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy | HH:mm");
			this.loader = FindViewById<LinearLayout>(Resource.Id.loadingLayoutWebV);
			this.bottomBar = FindViewById<LinearLayout>(Resource.Id.bottom_bar);
			this.shadow = FindViewById<View>(Resource.Id.shadow);
			this.dev_type = Intent.GetIntExtra("type", 0);
			// Types 1, 2 and 3 each hide the bottom bar when their own global bar flag is off.
			if (this.dev_type == 1)
				if (!GlobalValues.mBarDomotico)
					this.hideBar();

			if (this.dev_type == 2)
				if (!GlobalValues.mBarAntifurto)
					this.hideBar();

			if (this.dev_type == 3)
				if (!GlobalValues.mBarIOT)
					this.hideBar();

			this.dev_MAC = Intent.GetStringExtra("mac");
			var drawerLayout = (DrawerLayout)FindViewById(Resource.Id.drawer_layout);
			drawerLayout.DrawerOpened += (object sender, DrawerLayout.DrawerOpenedEventArgs e) => { };
			// The drawer is locked closed; its menu items are still handled below.
			drawerLayout.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
			var navigationView = (NavigationView)FindViewById(Resource.Id.nav_view);
			if (map) navigationView.Menu.RemoveItem(Resource.Id.toggle_map);
			webView.SetBackgroundColor(Color.Rgb(16, 19, 38));
			WebViewClientOverride client = new WebViewClientOverride();
			// A load error shows the loader, disables the view, closes the activity and shows a
			// toast.
			client.PageLoadError += delegate (string message) {
				loader.Visibility = ViewStates.Visible;
				webView.Enabled = false;
				closeWebView();
				showToast(GetString(Resource.String.error_page_load));
			};
			client.PageLoadStarted += loadStarted;
			client.PageLoadFinished += loadFinished;
			webView.SetWebViewClient(client);
			webView.Settings.AllowContentAccess = true;
			webView.Settings.AllowFileAccess = true;

			webView.AddJavascriptInterface(this, "BridgeToJavaScript");
			string cookies = this.Intent.GetStringExtra("cookies");
			if (!string.IsNullOrEmpty(cookies))
			{
				// The extra only decides whether cookies are set; names and values come from the
				// Value pair of each global entry.
				Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>> cookiesdict = GlobalValues.cookiesdictCurrent;

				CookieManager.SetAcceptFileSchemeCookies(true);
				CookieManager cookieManager = CookieManager.Instance;
				cookieManager.SetAcceptThirdPartyCookies(webView, true);
				cookieManager.SetAcceptCookie(true);
				CookieSyncManager.CreateInstance(this);

				// Session cookies are cleared first so cookies from an earlier session are not
				// kept.
				cookieManager.RemoveSessionCookie();

				foreach (var item in cookiesdict)
				{
					// For the connection host the cookie is set on its https address with a Domain
					// attribute; for other URLs it is set on the URL itself.
					if (url.Contains(GlobalValues.connectionHost))
						cookieManager.SetCookie("https://" + GlobalValues.connectionHost, item.Value.Key + "=" + item.Value.Value + "; Domain=vendor.example");
					else
						cookieManager.SetCookie(url, item.Value.Key + "=" + item.Value.Value);
				}
				CookieSyncManager.Instance.Sync();
			}

			webView.Settings.JavaScriptEnabled = true;
			webView.SetWebChromeClient(new FileChooserWebChromeClient((uploadMsg, acceptType, capture) =>
			{
				// The callback is kept until OnActivityResult hands it the chosen file.
				this._mUploadMessage = uploadMsg;

				Intent fileIntent = new Intent(Intent.ActionGetContent);
				fileIntent.AddCategory(Intent.CategoryOpenable);

				StartActivityForResult(Intent.CreateChooser(fileIntent, "File Chooser"), FILE_CHOOSER_RESULT_CODE);
			}, this));

			navigationView.NavigationItemSelected += (sender, e) =>
			{
				switch (e.MenuItem.ItemId)
				{
					case Resource.Id.close_webview:
						{
							webView.LoadUrl(@"about:blank");
							Finish();
						}
						break;
					case Resource.Id.toggle_map:
						{
							// The map gets the coordinates from this activity's intent, 0 when
							// they were not given.
							Intent intent = new Intent(this, (typeof(MapActivity)));
							intent.PutExtra("lat", lat);
							intent.PutExtra("lon", lon);
							this.StartActivity(intent);
						}
						break;
				}
			};
			esci.Click += delegate
			{
				webView.LoadUrl(@"about:blank");
				Finish();
			};

		}

		/// <summary>
		/// Without a token the URL is returned unchanged. With check_par false the URL is expected
		/// to have a query already, e.g. "a?x=1" becomes "a?x=1&amp;tokenQueryString=T".
		/// </summary>
		public string getURL(bool check_par)
		{
			string token = this.Intent.GetStringExtra("tokenQueryString");
			if (token == null)
				return url;
			if (!check_par)
				return url + "&tokenQueryString=" + token;
			else
				return url + (url.Contains("?") ? "&" : "?") + "tokenQueryString=" + token;
		}


		public void loadStarted()
		{
		}

		public void loadFinished()
		{
			if (GlobalValues.showTutorial && firstLoad)
			{
				firstLoad = false;
			}
			// Runs after every finished load, so the version check also runs each time.
			loader.Visibility = ViewStates.Gone;
			ShowAlertMessageVersion();
		}

		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			// State is saved only when reloadOnRotate is off, matching the null saved state used
			// in OnCreate.
			if (webView != null && !GlobalValues.reloadOnRotate) webView.SaveState(outState);
		}

		protected override void OnRestoreInstanceState(Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState(savedInstanceState);
			if (webView != null && !GlobalValues.reloadOnRotate) webView.RestoreState(savedInstanceState);
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent intent)
		{
			// The one-shot callback set by StartActivity runs for any request code and is then
			// cleared.
			if (_resultCallbackValue != null)
			{
				_resultCallbackValue(requestCode, resultCode, intent);
				_resultCallbackValue = null;
			}
			if (requestCode == FILE_CHOOSER_RESULT_CODE)
			{
				if (null == _mUploadMessage)
					return;
				// A cancelled or empty result passes null, so the page's file input still gets an
				// answer.
				var result = intent == null || resultCode != Result.Ok ? null : intent.Data;
				_mUploadMessage.OnReceiveValue(result);
				_mUploadMessage = null;
			}

		}


		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			if (requestCode == REQUEST_WRITE_EXTERNAL_STORAGE)
			{
				if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
				{
					Console.WriteLine("permission granted");
				}
				else
				{
					Console.WriteLine("permission denied");
				}
			}
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		Action<int, Result, Intent> _resultCallbackValue;

		/// <summary>
		/// Only one callback is pending at a time; a second call before a result replaces the
		/// first.
		/// </summary>
		public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> resultCallback)
		{
			_resultCallbackValue = resultCallback;

			StartActivityForResult(intent, requestCode);
		}

		/// <summary>
		/// Exported to page scripts as BridgeToJavaScript.showToast; also used directly on load
		/// errors.
		/// </summary>
		[Export("showToast")]
		[JavascriptInterface]
		public void showToast(string msg)
		{
			ConnectionSupport.MakeToast(msg);
		}

		[Export("closeWebView")]
		[JavascriptInterface]
		public void closeWebView()
		{
			// The work is posted to the UI thread because script calls may arrive off it.
			GlobalValues.mainVC.RunOnUiThread(new Action(() =>
			{
				webView.LoadUrl(@"about:blank");
				Finish();
			}));
		}


		[Export("hideBar")]
		[JavascriptInterface]
		public void hideBar()
		{
			GlobalValues.mainVC.RunOnUiThread(new Action(() =>
			{
				this.bottomBar.Visibility = ViewStates.Gone;
				// The bottom margin is set to zero so the WebView fills the space the hidden bar
				// leaves.
				ViewGroup.MarginLayoutParams webViewLayoutParams = (ViewGroup.MarginLayoutParams)webView.LayoutParameters;
				webViewLayoutParams.BottomMargin = 0;
				webView.LayoutParameters = webViewLayoutParams;
				this.shadow.Visibility = ViewStates.Gone;
			}));
		}

		public void ShowAlertMessageVersion()
		{
			// Only types 0 to 2 have version messages: type 0 uses the default text, and types 1
			// and 2 replace it.
			if (this.dev_type > 2)
				return;

			bool show = ConnectionSupport.getShowAlertMessageVersion();
			bool show_device = ConnectionSupport.getDisableMessageVersion(this.dev_MAC);

			if (show && !show_device)
			{
				int msg_id = Resource.String.splash_versione_min_ts;
				if (this.dev_type == 1)
					msg_id = Resource.String.splash_versione_min_ws;
				else if (this.dev_type == 2)
					msg_id = Resource.String.splash_versione_min_ba;

				GlobalValues.DisableMessageVersion(this,
					GlobalValues.mainVC.Resources.GetString(Resource.String.title_upgrade_device),
					GlobalValues.mainVC.Resources.GetString(msg_id),
					this.dev_MAC);
			}
			// The global flag is cleared after each check, so later loads show nothing unless it
			// is set again.
			ConnectionSupport.setShowAlertMessageVersion(false);
		}


	}

}
