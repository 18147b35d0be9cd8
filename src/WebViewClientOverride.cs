/*
 * Reports a WebView's page loads through three events. It suppresses the finished event after an
 * error and ignores the blank data page shown in place of a failed one.
 */
using System;
using Android.Graphics;
using Android.Webkit;

namespace LantaTec
{
	public class WebViewClientOverride : WebViewClient
	{
		bool error;

		public event loadStarted PageLoadStarted;
		public event loadFinished PageLoadFinished;
		public event loadError PageLoadError;

		[Obsolete]
		public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
		{
			// Every link loads in the same WebView.
			view.LoadUrl(url);
			return true;
		}

		public override void OnPageStarted(Android.Webkit.WebView view, string url, Bitmap favicon)
		{
			base.OnPageStarted(view, url, favicon);
			// The data: placeholder loaded after an error must not reset error or raise events, so
			// the failed page never reports finished.
			if (!url.StartsWith("data:", StringComparison.CurrentCulture))
			{
				error = false;
				PageLoadStarted?.Invoke();
			}
		}

		public override void OnPageFinished(Android.Webkit.WebView view, string url)
		{
			base.OnPageFinished(view, url);
			if (!error && !url.StartsWith("data:", StringComparison.CurrentCulture))
			{
				PageLoadFinished?.Invoke();
			}
		}

		public override void OnReceivedHttpError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
		{
			// HTTP status errors only reach the base class and do not set error.
			base.OnReceivedHttpError(view, request, errorResponse);
		}

		[Obsolete]
		public override void OnReceivedError(Android.Webkit.WebView view, ClientError errorCode, string description, string failingUrl)
		{
			error = true;
			view.LoadData("<html></html>", "text/html", null);
			PageLoadError?.Invoke(description);
		}
	}
}
