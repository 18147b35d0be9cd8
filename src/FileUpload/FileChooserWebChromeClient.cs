using System;
using Android.App;
using Android.Webkit;

namespace LantaTec.FileUpload
{
    /// <summary>
    /// Hands the page's file-chooser request to the activity: the callback gets the value callback
    /// to answer, the accepted types and the capture mode.
    /// </summary>
    public class FileChooserWebChromeClient : WebChromeClient
    {
        private readonly Action<IValueCallback, string, string> chooser;

        public FileChooserWebChromeClient(Action<IValueCallback, string, string> chooser, Activity activity)
        {
            this.chooser = chooser;
        }

        public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        {
            chooser(filePathCallback, string.Join(",", fileChooserParams.GetAcceptTypes()), fileChooserParams.IsCaptureEnabled ? "camera" : "");
            return true;
        }
    }
}
