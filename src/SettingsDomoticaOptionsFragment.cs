/*
 * Shows and edits the home-automation display options held in GlobalValues. OnCreateView binds
 * four switches directly to GlobalValues flags and saves through GlobalValues.saveOptions on every
 * toggle. It also wires three rows to open KeyValueSelectActivity, each with a different integer
 * "type" extra. The three setter methods turn the stored option keys into localized labels, and
 * OnResume reruns them so the labels follow any value changed while another activity was in front.
 * The setters use the TextView fields assigned in OnCreateView, so they must not run before the
 * view exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;

namespace LantaTec
{
    public class SettingsDomoticaOptionsFragment : Fragment
    {
        /// <summary>
        /// The label fields live on the instance, unlike the switches, because the setter methods
        /// rewrite them again from OnResume.
        /// </summary>
        TextView thermostat;
        TextView device_size;
        TextView click_type;


        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();

            // This runs after OnCreateView has assigned the label fields, and again each time the
            // user comes back from KeyValueSelectActivity, so the labels reflect the current
            // GlobalValues.
            setThermostatStyle();
            setDeviceSize();
            setClickType();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.settings_layout_domotica_options, container, false);

            AndroidX.AppCompat.Widget.SwitchCompat deviceGroup = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_deviceGroup);
            AndroidX.AppCompat.Widget.SwitchCompat shadow = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_shadows);
            AndroidX.AppCompat.Widget.SwitchCompat showiot = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_showiot);
            AndroidX.AppCompat.Widget.SwitchCompat hotel_mode = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.switchComp_hotelmode);

            thermostat = view.FindViewById<TextView>(Resource.Id.textViewThermostat);
            device_size = view.FindViewById<TextView>(Resource.Id.textViewDeviceSize);
            click_type = view.FindViewById<TextView>(Resource.Id.textViewClickType);

            setThermostatStyle();
            setDeviceSize();
            setClickType();

            RelativeLayout selectThermostat = view.FindViewById<RelativeLayout>(Resource.Id.rl_OptDomotica_Thermostat);
            RelativeLayout selectDeviceSize = view.FindViewById<RelativeLayout>(Resource.Id.rl_OptDomotica_DeviceSize);
            RelativeLayout selectClickType = view.FindViewById<RelativeLayout>(Resource.Id.rl_OptDomotica_ClickType);
            // All three rows start the same KeyValueSelectActivity and differ only in the "type"
            // extra; the fragment itself writes no option here.
            selectThermostat.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 5);
                Activity.StartActivity(intent);
            };
            selectDeviceSize.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 6);
                Activity.StartActivity(intent);
            };
            selectClickType.Click += delegate
            {
                Intent intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 7);
                Activity.StartActivity(intent);
            };




            // Initial states are assigned before the CheckedChange handlers are attached, so
            // filling the switches does not write back or call saveOptions.
            deviceGroup.Checked = GlobalValues.optDom_DEVICEGROUP;
            shadow.Checked = GlobalValues.optDom_SHADOWS;
            showiot.Checked = GlobalValues.optDom_SHOWIOT;
            hotel_mode.Checked = GlobalValues.optDom_HOTELMODE;

            // Each toggle copies the new state to its GlobalValues flag and saves at once, so
            // there is no separate save step when leaving the screen.
            deviceGroup.CheckedChange += delegate
            {
                GlobalValues.optDom_DEVICEGROUP = deviceGroup.Checked;
                GlobalValues.saveOptions();
            };
            shadow.CheckedChange += delegate
            {
                GlobalValues.optDom_SHADOWS = shadow.Checked;
                GlobalValues.saveOptions();
            };
            showiot.CheckedChange += delegate
            {
                GlobalValues.optDom_SHOWIOT = showiot.Checked;
                GlobalValues.saveOptions();
            };
            hotel_mode.CheckedChange += delegate
            {
                GlobalValues.optDom_HOTELMODE = hotel_mode.Checked;
                GlobalValues.saveOptions();
            };



            return view;
        }

        /// <summary>
        /// The label is set to "-" first so it keeps that placeholder if the lookup throws. First
        /// raises InvalidOperationException when no key in thermostatStyleOPTDomotica matches, and
        /// a null stored option is compared as the key "". The matching pair's Value holds a string
        /// resource id written as decimal text; Int32.Parse converts it and the main activity's
        /// resources resolve it to text. A non-numeric Value makes Parse throw.
        /// </summary>
        public void setThermostatStyle()
        {
            thermostat.Text = "-";
            KeyValuePair<String, String> selectedThermostat = GlobalValues.thermostatStyleOPTDomotica.First(x => x.Key == (GlobalValues.optDom_THERMOSTATSTYLE ?? ""));
            thermostat.Text = GlobalValues.mainVC.Resources.GetString(Int32.Parse(selectedThermostat.Value));
        }
        /// <summary>
        /// Same lookup as setThermostatStyle, over deviceSizeOPTDomotica and optDom_DEVICESIZE.
        /// </summary>
        public void setDeviceSize()
        {
            device_size.Text = "-";
            KeyValuePair<String, String> selectedDeviceSize = GlobalValues.deviceSizeOPTDomotica.First(x => x.Key == (GlobalValues.optDom_DEVICESIZE ?? ""));
            device_size.Text = GlobalValues.mainVC.Resources.GetString(Int32.Parse(selectedDeviceSize.Value));
        }
        /// <summary>
        /// Same lookup again, over clickTypeOPTDomotica and optDom_CLICKTYPE.
        /// </summary>
        public void setClickType()
        {
            click_type.Text = "-";
            KeyValuePair<String, String> selectedClickType = GlobalValues.clickTypeOPTDomotica.First(x => x.Key == (GlobalValues.optDom_CLICKTYPE ?? ""));
            click_type.Text = GlobalValues.mainVC.Resources.GetString(Int32.Parse(selectedClickType.Value));
        }


    }
}
