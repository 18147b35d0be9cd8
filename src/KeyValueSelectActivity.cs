/*
 * A list screen where the user picks one entry; the "type" integer extra from the starting intent
 * selects what the list shows, and the screen closes as soon as an item is selected.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    /// <summary>
    /// NoHistory keeps this screen out of the back stack, so after Finish or leaving it the user
    /// cannot navigate back to it.
    /// </summary>
    [Activity(Label = "KeyValueSelectActivity", ScreenOrientation =Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = Android.Views.SoftInput.AdjustNothing, Exported =false,NoHistory =true)]
    public class KeyValueSelectActivity : Activity
    {
        int type;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            APPTheme.Load(this);

            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.layout_select);
            var listView = FindViewById<ListView>(Resource.Id.list1);
            // With no "type" extra the value is 0; the same number is passed to KeyValueAdapter,
            // which builds the list for it.
            type = Intent.GetIntExtra("type", 0);

            ImageView logo = FindViewById<ImageView>(Resource.Id.topImageView1);
            // The header logo depends only on the global login flag at creation time.
            if (GlobalValues.loggedIn)
            {
                logo.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.app_logo_small));
            }
            else
            {
                logo.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.avelight_logo_small));
            }
            var popupView = FindViewById<FrameLayout>(Resource.Id.keyvalueselectactivitylayout);

         
            KeyValueAdapter adapter = new KeyValueAdapter(type, this, popupView);
            listView.Adapter = adapter;
            // Any selection ends the activity.
            adapter.ItemSelected += (parent, args) =>
           {
               Finish();
           };
        }
    }
}
