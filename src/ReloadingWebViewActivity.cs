/*
 * Hosts a WebView that shows either a remote url or a local file page, both taken from the
 * starting intent. OnCreate wires the views, the client callbacks, a JavaScript bridge named
 * BridgeToJavaScript exposing this activity, a file chooser, the navigation drawer and any cookies
 * from GlobalValues, but the page itself is loaded in OnResume. Loading depends on first_start,
 * the saved bundle and GlobalValues.discardWebview: with discardWebview the page is blanked on
 * pause and loaded again on each resume, otherwise it loads once and a recreated activity relies
 * on the WebView's saved state. Results of started activities come back through OnActivityResult,
 * either to a one-shot callback or to the pending upload request.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using System.Collections.Generic;
using Android.Content;
using LantaTec.ServiceClasses;
using Android.Graphics;
using AndroidX.DrawerLayout.Widget;
using Android.Views;
using Android.Webkit;

namespace LantaTec
{
    [Activity(Label = "ReloadingWebViewActivity", ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation, Exported = false)]
    public class ReloadingWebViewActivity : Activity
    {
        private WebView webView;

        /// <summary>
        /// Cleared the first time a page finishes loading while showTutorial is set.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// True until the first OnResume ends; it gates the initial page load.
        /// </summary>
        private bool first_start = true;

        private TextView txtbar;
        private Button esci;
        private LinearLayout loader;
        private LinearLayout bottomBar;
        private View shadow;

        private static readonly int FILE_CHOOSER_RESULT_CODE = 1;
        /// <summary>
        /// Pending upload callback from the chrome client, answered and cleared in
        /// OnActivityResult.
        /// </summary>
        private IValueCallback _mUploadMessage;
        private static readonly int REQUEST_WRITE_EXTERNAL_STORAGE = 2;
        /// <summary>
        /// One-shot callback set by the three-argument StartActivity and invoked for the next
        /// activity result, whatever its request code.
        /// </summary>
        private Action<int, Result, Intent> _resultCallbackValue;
        private string url;
        private string embeddedView = null;
        private string dev_MAC = "";
        private Bundle localSavedInstanceState;
        /// <summary>
        /// Device type from the intent: 1, 2 and 3 each select a bottom bar setting, and types up
        /// to 2 get the version alert.
        /// </summary>
        private int dev_type;

        /// <summary>
        /// Appends the tokenQueryString extra to url when present. With check_par true it picks '?'
        /// or '&amp;' by whether url already has a query; with false it always adds '&amp;'. E.g.
        /// url 'a/b' and token 't' give 'a/b?tokenQueryString=t' with true and
        /// 'a/b&amp;tokenQueryString=t' with false.
        /// </summary>
        public string getURL(bool check_par)
        {
            string fullUrl;
            string queryString = Intent.GetStringExtra("tokenQueryString");
            if (queryString == null)
            {
                fullUrl = url;
            }
            else
            {
                if (!check_par)
                {
                    fullUrl = url + "&tokenQueryString=" + queryString;
                }
                else
                {
                    fullUrl = url + (url.Contains("?") ? "&" : "?") + "tokenQueryString=" + queryString;
                }
            }
            return fullUrl;
        }

        protected override void OnPause()
        {
            // Blanking the page here pairs with the forced reload in OnResume when discardWebview
            // is set.
            if (GlobalValues.discardWebview)
            {
                webView.LoadUrl("about:blank");
            }
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Loads on the first resume, and on every resume when discardWebview is set. Otherwise
            // an instance created from saved state never loads here, because
            // OnRestoreInstanceState restores the WebView's own state.
            if ((first_start) || (GlobalValues.discardWebview))
            {
                if (localSavedInstanceState == null)
                {
                    if (embeddedView == null)
                    {
                        string urlToOpen = getURL(true);
                        // Theme parameters follow any token, e.g. 'a/b?tokenQueryString=t' gains
                        // '&' plus the theme string, while a bare 'a/b' gains '?' plus it.
                        urlToOpen += (urlToOpen.Contains("?") ? "&" : "?") + APPTheme.urlTheme();
                        webView.LoadUrl(urlToOpen);
                    }
                    else
                    {
                        // For the local page, getURL(false) supplies url followed by the token,
                        // then GUI mode, language, grouping and theme parameters; groupMode 1
                        // orders by family, 2 by rooms, and any other value adds nothing.
                        string groupMode = "";
                        if (GlobalValues.groupMode == 1)
                        {
                            groupMode = @"&device_order=dominaplus_family&device_divider=1";
                        }
                        else if (GlobalValues.groupMode == 2)
                        {
                            groupMode = @"&device_order=rooms&device_divider=1";
                        }
                        webView.LoadUrl(@"file://" + embeddedView + "?" + getURL(false) + "&expert_gui=" + (GlobalValues.expertMode ? "1" : "0") + "&lang=" + GlobalValues.selectedLanguage + groupMode + "&" + APPTheme.urlTheme());
                    }
                }
            }
            // Cleared after every resume, so later resumes load only when discardWebview is set.
            first_start = false;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            APPTheme.Load(this);
            base.OnCreate(savedInstanceState);
            // Kept so OnResume can tell a fresh start from a restored one; with discardWebview
            // every resume loads anew.
            localSavedInstanceState = GlobalValues.discardWebview ? null : savedInstanceState;
            // Create your application here
            SetContentView(Resource.Layout.activity_webview);
            url = Intent.GetStringExtra("url");
            embeddedView = Intent.GetStringExtra("embeddedView");
            // Coordinates default to 0 when absent and are passed to MapActivity from the drawer.
            float lat = Intent.GetFloatExtra("lat", 0);
            float lon = Intent.GetFloatExtra("lon", 0);
            // When the 'map' extra is true, the map entry is removed from the drawer.
            bool noMap = Intent.GetBooleanExtra("map", false);

            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            string cookies = Intent.GetStringExtra("cookies");

            webView = FindViewById<WebView>(Resource.Id.webView);
            esci = FindViewById<Button>(Resource.Id.closeButton);
            txtbar = FindViewById<TextView>(Resource.Id.timebar);
            loader = FindViewById<LinearLayout>(Resource.Id.loader);
            bottomBar = FindViewById<LinearLayout>(Resource.Id.bottomBar);
            shadow = FindViewById<View>(Resource.Id.shadow);
            txtbar.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy | HH:mm");

            // Types 1, 2 and 3 each hide the bottom bar unless their own GlobalValues flag allows
            // it; any other type keeps the bar.
            int type = dev_type = Intent.GetIntExtra("type", 0);
            if (type == 1 && !GlobalValues.mBarDomotico)
            {
                hideBar();
            }
            else if(type == 2 && !GlobalValues.mBarAntifurto)
            {
                hideBar();
            }
            else if (type == 3 && !GlobalValues.mBarIOT)
            {
                hideBar();
            }

            dev_MAC = Intent.GetStringExtra("mac");

            DrawerLayout drawerLayout = FindViewById<DrawerLayout>(Resource.Id.draw_layout);
            drawerLayout.DrawerOpened += (sender, e) => {
            };

            Google.Android.Material.Navigation.NavigationView navigationView = FindViewById<Google.Android.Material.Navigation.NavigationView>(Resource.Id.nav_header_container);
            if (noMap == true)
            {
                navigationView.Menu.RemoveItem(Resource.Id.mappa_id);
            }

            webView.Settings.AllowContentAccess = true;
            webView.Settings.AllowFileAccess = true;
            webView.SetBackgroundColor(Color.Rgb(16, 19, 38));
            // A load error hides the loader and disables the WebView; a finished load hides the
            // loader and may show the version alert.
            WebViewClientOverride client = new WebViewClientOverride();
            client.PageLoadError += delegate (string message) {
                loader.Visibility = ViewStates.Gone;
                webView.Enabled = false;
            };
            client.PageLoadStarted += new loadStarted(loadStarted);
            client.PageLoadFinished += new loadFinished(loadFinished);
            webView.SetWebViewClient(client);
            // Exposes this activity to page scripts, which can call the methods marked
            // JavascriptInterface below.
            webView.AddJavascriptInterface(this, "BridgeToJavaScript");
            // When the page asks for a file, its callback is stored and a chooser is started with
            // FILE_CHOOSER_RESULT_CODE; the choice is delivered in OnActivityResult.
            FileUpload.FileChooserWebChromeClient chromeClient = new FileUpload.FileChooserWebChromeClient((uploadMsg, acceptType, capture) => {
                // Update message
                _mUploadMessage = uploadMsg;

                Intent fileIntent = new Intent(Intent.ActionGetContent);
                fileIntent.AddCategory(Intent.CategoryOpenable);
                this.StartActivityForResult(Intent.CreateChooser(fileIntent, "File Chooser"), FILE_CHOOSER_RESULT_CODE);
            }, this);
            webView.SetWebChromeClient(chromeClient);
            webView.Settings.JavaScriptEnabled = true;
            // Navigation logic
            navigationView.NavigationItemSelected += (sender, e) => {
                // Exit blanks the page before finishing; the map item opens MapActivity with the
                // coordinates from the intent.
                switch (e.MenuItem.ItemId)
                {
                    case Resource.Id.esci_id:
                        {
                            webView.LoadUrl("about:blank");
                            Finish();
                            break;
                        }
                    case Resource.Id.mappa_id:
                        {
                            Intent intent = new Intent(this, typeof(LantaTec.MapActivity));
                            intent.PutExtra("lat", lat);
                            intent.PutExtra("lon", lon);
                            StartActivity(intent);
                            break;
                        }
                }
            };

            esci.Click += (sender, e) =>
            {
                webView.LoadUrl("about:blank");
                Finish();
            };

            // Cookies are applied only when the intent carries a non-empty 'cookies' extra, but
            // their names and values come from the Value pair of each
            // GlobalValues.cookiesdictCurrent entry.
            if (!string.IsNullOrEmpty(cookies))
            {

                Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>> cookiesdict = GlobalValues.cookiesdictCurrent;
                Android.Webkit.CookieManager.SetAcceptFileSchemeCookies(true);
                CookieManager cookieManager = CookieManager.Instance;
                cookieManager.SetAcceptThirdPartyCookies(webView, true);
                cookieManager.SetAcceptCookie(true);
                CookieSyncManager.CreateInstance(this);

                // Session cookies are cleared before the new ones are set.
                cookieManager.RemoveSessionCookie();
                foreach (var cookie in cookiesdict)
                {
                    // Pages on the connection host get cookies on its https origin; any other url
                    // gets cookies scoped to that url.
                    if (url.Contains(GlobalValues.connectionHost))
                        cookieManager.SetCookie("https://" + GlobalValues.connectionHost, cookie.Value.Key + "=" + cookie.Value.Value + "; Domain=vendor.example; SameSite=None; Secure");
                    else
                        cookieManager.SetCookie(url, cookie.Value.Key + "=" + cookie.Value.Value);
                }

                // Sync runs once, after all cookies are set.
                CookieSyncManager.Instance.Sync();
            }
        }

        public void loadStarted()
        {

        }
        /// <summary>
        /// Runs on each finished page load; it hides the loader and then checks the version alert.
        /// </summary>
        public void loadFinished()
        {
            if (GlobalValues.showTutorial)
            {
                if (firstLoad == true)
                {

                    firstLoad = false;
                }
            }
            loader.Visibility = ViewStates.Gone;
            ShowAlertMessageVersion();
        }

        public override void OnBackPressed()
        {
            // The base call finishes the activity, and the page is blanked afterwards.
            base.OnBackPressed();
            webView.LoadUrl("about:blank");
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            if (webView != null)
            {
                // The WebView's state goes into the same bundle that OnRestoreInstanceState
                // receives.
                webView.SaveState(outState);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
            if (webView != null)
            {
                // Restoring happens after OnCreate and before OnResume, so the restored page takes
                // the place of the load that OnResume skips.
                webView.RestoreState(savedInstanceState);
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            // The one-shot callback gets every result, file chooser results included, before the
            // upload check.
            if (_resultCallbackValue != null)
            {
                _resultCallbackValue(requestCode, resultCode, intent);
                _resultCallbackValue = null;
            }
            if (requestCode == FILE_CHOOSER_RESULT_CODE)
            {
                if (null == _mUploadMessage)
                    return;
                // A cancelled result or one with no intent is reported to the page as null.
                Java.Lang.Object result = intent == null || resultCode != Result.Ok ? null : intent.Data;
                _mUploadMessage.OnReceiveValue(result);
                // Cleared so the next file request starts with no pending callback.
                _mUploadMessage = null;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == REQUEST_WRITE_EXTERNAL_STORAGE)
            {
                // Only the first grant result is checked, and the outcome is only written to the
                // console.
                if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
                {
                    System.Console.WriteLine("permission granted");
                }
                else
                {
                    System.Console.WriteLine("permission denied");
                }
            }
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Pairs a request with a callback; only one callback is held, so a second call before a
        /// result replaces the first.
        /// </summary>
        public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> resultCallback)
        {
            _resultCallbackValue = resultCallback;
            StartActivityForResult(intent, requestCode);
        }

        /// <summary>
        /// Callable from page scripts through the bridge.
        /// </summary>
        [JavascriptInterface]
        [Java.Interop.Export()]
        public void showToast(string msg)
        {
            ConnectionSupport.MakeToast(msg);
        }

        [JavascriptInterface]
        [Java.Interop.Export()]
        public void closeWebView()
        {
            // Bridge calls arrive off the UI thread, so the close is posted through the UI thread
            // of GlobalValues.mainVC.
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                webView.LoadUrl("about:blank");
                Finish();
            });
        }

        [JavascriptInterface]
        [Java.Interop.Export()]
        public void hideBar()
        {
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                bottomBar.Visibility = ViewStates.Gone;
                // Zeroing the bottom margin lets the WebView fill the space the bar and shadow
                // took.
                ViewGroup.MarginLayoutParams webViewLayoutParams = (ViewGroup.MarginLayoutParams)webView.LayoutParameters;
                webViewLayoutParams.BottomMargin = 0;
                webView.LayoutParameters = webViewLayoutParams;
                shadow.Visibility = ViewStates.Gone;
            });
        }

        public void ShowAlertMessageVersion()
        {
            // The alert shows when the global show flag is set and this MAC has not disabled it;
            // the flag is cleared after the check either way, so later page loads skip the alert
            // until the flag is set again.
            if (dev_type <= 2)
            {
                bool enableMessageVersion = ConnectionSupport.getShowAlertMessageVersion();
                bool disableMessageVersion = ConnectionSupport.getDisableMessageVersion(dev_MAC);
                if ( (enableMessageVersion) && (!disableMessageVersion) )
                {
                    // Types 1 and 2 pick their own text; any other type up to 2, such as 0, uses
                    // the KNX text.
                    int stringResid = Resource.String.DisablePlantMessageVersionAlertKNX;
                    if (dev_type == 1)
                    {
                        stringResid = Resource.String.DisablePlantMessageVersionAlertDP;
                    }
                    else if(dev_type == 2)
                    {
                        stringResid = Resource.String.DisablePlantMessageVersionAlertRM;
                    }
                    GlobalValues.DisableMessageVersion(this, GlobalValues.mainVC.Resources.GetString(Resource.String.NotationRemember), GlobalValues.mainVC.Resources.GetString(stringResid), dev_MAC);
                }
                ConnectionSupport.setShowAlertMessageVersion(false);
            }

        }
    }
}
