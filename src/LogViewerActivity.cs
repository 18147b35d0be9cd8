/*
 * Shows the stored geofencing log as a scrolling list. OnCreate applies the app theme before the
 * base call and layout, reads the log from AddressBookManager and binds it to a RecyclerView
 * through a LinearLayoutManager and LogsAdapter.
 */
using Android.App;
using Android.Widget;
using Android.OS;
using System.Collections.Generic;
using Android.Content;
using AndroidX.RecyclerView.Widget;
using LantaTec.ServiceClasses;
using AVEbusSharp;

namespace LantaTec
{
    [Activity(Label = "SolbeLio"
        , ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait
        , Exported = false, Theme = "@style/LantaTecTheme.NoActionBar")]
    public class LogViewerActivity : Activity
    {
        private LinearLayoutManager mLayoutManager;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            APPTheme.Load(this);
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_log);
            RecyclerView logView = FindViewById<RecyclerView>(Resource.Id.log);
            // The log is read once here, so entries written later appear only when the activity is
            // created again.
            List<string> logLines = AddressBookManager.GetGeoFencingLog();
            mLayoutManager = new LinearLayoutManager(this);
            logView.SetLayoutManager(mLayoutManager);
            logView.SetAdapter(new LogsAdapter(logLines));
        }
    }
}
