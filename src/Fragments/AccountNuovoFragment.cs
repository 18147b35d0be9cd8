/*
 * Shows the account-creation text in a WebView above a button that opens the account confirmation
 * form. The HTML is a string resource wrapped in a fixed style block and loaded with no base URL.
 * The attached client override ignores page load errors. The button replaces the content frame
 * with AccountNuovoConfermaFragment and adds the transaction to the back stack, so back returns
 * here.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Fragment.App;

namespace LantaTec.Fragments
{
    public class AccountNuovoFragment : Fragment
    {
        private WebView webview;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();

            GlobalValues.mainVC.ShowBack(true);

        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {            
            var view = inflater.Inflate(Resource.Layout.AccountNuovoFragment, container, false);

            webview = view.FindViewById<WebView>(Resource.Id.account_nuovo_webview);
            webview.Settings.AllowContentAccess = true;
            webview.Settings.AllowFileAccess = true;
            webview.Settings.DomStorageEnabled = true;
            // The resource text goes in as raw HTML, so any markup inside the string is rendered
            // rather than escaped.
            String data = "<html><style type=\"text/css\">body{font-size:12px;color:#000000;background-color:#dddddd;}</style>" + "<body>" + GlobalValues.mainVC.GetString(Resource.String.MANAGE_ACCOUNT_CREA) + "</body></html>";
            webview.LoadDataWithBaseURL(null, data, "text/html", "utf8", null);
            WebViewClientOverride webviewClientOverride = new WebViewClientOverride();
            // The empty delegate means a page load error leaves the view as it is, with no
            // message.
            webviewClientOverride.PageLoadError += delegate (string s) { };
            webview.SetWebViewClient(webviewClientOverride);


            var creaaccount_button = view.FindViewById<Button>(Resource.Id.creaaccount_button);
            creaaccount_button.Click += (sender, e) =>
            {

                //  apri pagina conferma
                FragmentTransaction fragTrans = this.FragmentManager.BeginTransaction();
                AccountNuovoConfermaFragment fragment = new AccountNuovoConfermaFragment();
                fragTrans.Replace(Resource.Id.content_frame, fragment);

                fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
                // Pushing onto the back stack pairs with ShowBack(true) in OnResume, so the user
                // can return from the form.
                fragTrans.AddToBackStack(null);
                fragTrans.Commit();
            };


            return view;
        }



    }
}
