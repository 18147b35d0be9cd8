// Stands in for Android.Webkit: the WebView (loads pages, raises its client's events, keeps script interfaces), its clients and cookies.
using System.Net;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8, FileNotFound = -14 }

    [AttributeUsage(AttributeTargets.Method)]
    public class JavascriptInterfaceAttribute : Attribute { }

    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object value); }
    public interface IWebResourceRequest { }
    public class WebResourceResponse : Java.Lang.Object { }
    public class WebBackForwardList : Java.Lang.Object { }

    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }
        public virtual bool AllowContentAccess { get; set; } = true;
        public virtual bool AllowFileAccess { get; set; }
        public virtual bool DomStorageEnabled { get; set; }
        public virtual bool JavaScriptEnabled { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public WebViewClient() { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public WebChromeClient() { }
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
        public abstract class FileChooserParams : Java.Lang.Object
        {
            public abstract string[] GetAcceptTypes();
            public abstract bool IsCaptureEnabled { get; }
        }
    }

    // Loads pages as the phone's WebView: http(s) with a .NET HttpClient (so the run's proxy applies) carrying the
    // CookieManager's cookies, file pages from disk; the client's events come on the UI thread; Title is the page's <title>.
    public class WebView : ViewGroup
    {
        static readonly HttpClient http = new(new HttpClientHandler { CookieContainer = CookieManager.Jar }) { Timeout = TimeSpan.FromSeconds(15) };
        internal readonly Dictionary<string, Java.Lang.Object> scripts = new();
        internal WebViewClient client;
        internal WebChromeClient chrome;
        internal string data;
        int gen;
        public WebView(Context context) : base(context) { }
        public virtual WebSettings Settings { get; } = new();
        public virtual string Url { get; private set; }
        public virtual string Title { get; private set; }
        public virtual void SetWebViewClient(WebViewClient client) { this.client = client; }
        public virtual void SetWebChromeClient(WebChromeClient client) { chrome = client; }
        public virtual void AddJavascriptInterface(Java.Lang.Object @object, string name) { scripts[name] = @object; }
        public virtual void LoadUrl(string url) => Load(url, null);
        public virtual void LoadData(string data, string mimeType, string encoding) => Load("data:" + mimeType, data);
        public virtual void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Load(baseUrl ?? "about:blank", data);

        void Load(string url, string body)
        {
            (Url, data, Title) = (url, body, null);
            int g = ++gen;
            void Ui(Action a) => Looper.MainLooper.Post(() => { if (g == gen) a(); }, 0);
            Ui(() => client?.OnPageStarted(this, url, null));
            // Fetches only the page text, running no scripts and loading no images or stylesheets,
            // unlike Android's WebView.
            System.Threading.Tasks.Task.Run(async () =>
            {
                string page = body ?? "", error = null, final = url;
                var code = ClientError.Unknown;
                HttpResponseMessage r = null;
                try
                {
                    var u = body != null || url == "about:blank" ? null : new System.Uri(url);
                    if (u?.IsFile == true) page = File.ReadAllText(u.LocalPath);
                    else if (u != null) { r = await http.GetAsync(u); page = await r.Content.ReadAsStringAsync(); final = r.RequestMessage.RequestUri.ToString(); }
                }
                catch (HttpRequestException e) { (code, error) = (e.HttpRequestError == HttpRequestError.NameResolutionError ? ClientError.HostLookup : ClientError.Connect, e.Message); }
                catch (System.Threading.Tasks.TaskCanceledException) { (code, error) = (ClientError.Timeout, "timed out"); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or UriFormatException) { (code, error) = (ClientError.FileNotFound, e.Message); }
                Ui(() =>
                {
                    if (error != null) client?.OnReceivedError(this, code, error, url);
                    else
                    {
                        var t = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                        (Url, Title) = (final, t.Success ? WebUtility.HtmlDecode(t.Groups[1].Value.Trim()) : final);
                        // The request argument is null here; Android passes the failing request.
                        if (r?.IsSuccessStatusCode == false) client?.OnReceivedHttpError(this, null, new WebResourceResponse());
                    }
                    client?.OnPageFinished(this, url);
                });
            });
        }
        /// <summary>
        /// Only the current URL is saved, with none of the back/forward history Android keeps.
        /// </summary>
        public virtual WebBackForwardList SaveState(Bundle outState) { outState.map["webview.url"] = Url; return new WebBackForwardList(); }
        public virtual WebBackForwardList RestoreState(Bundle inState)
        {
            if (!inState.map.TryGetValue("webview.url", out var u)) return null;
            Url = (string)u;
            return new WebBackForwardList();
        }
    }

    // Cookies of the web views, kept in one container per process.
    public abstract class CookieManager : Java.Lang.Object
    {
        internal static readonly CookieContainer Jar = new();
        internal static bool accept = true;
        public static CookieManager Instance { get; } = new Impl();
        /// <summary>
        /// Ignored here; Android uses it to turn file-scheme cookies on or off.
        /// </summary>
        public static void SetAcceptFileSchemeCookies(bool accept) { }
        public abstract void SetAcceptCookie(bool accept);
        public abstract void SetAcceptThirdPartyCookies(WebView webview, bool accept);
        public abstract void SetCookie(string url, string value);
        public abstract void RemoveSessionCookie();

        sealed class Impl : CookieManager
        {
            public override void SetAcceptCookie(bool accept) { CookieManager.accept = accept; }
            /// <summary>
            /// The setting is ignored; Android applies it per web view.
            /// </summary>
            public override void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }
            public override void SetCookie(string url, string value)
            {
                if (!accept || !System.Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
                try { Jar.SetCookies(u, value); } catch (CookieException) { }
            }
            public override void RemoveSessionCookie() { foreach (Cookie c in Jar.GetAllCookies()) if (c.Expires == DateTime.MinValue) c.Expired = true; }
        }
    }

    public sealed class CookieSyncManager : Java.Lang.Object
    {
        CookieSyncManager() { }
        public static CookieSyncManager Instance { get; } = new();
        public static CookieSyncManager CreateInstance(Context context) => Instance;
        public void Sync() { }
    }
}
